using System.Collections;
using System.ComponentModel.DataAnnotations;
using System.Reflection;
using System.Text.Json;
using Solretor.Contracts;
using Solretor.ServiceDefaults;

namespace Solretor.Api.Shared;

/// <summary>
/// Shape validation of request bodies at the edge: the DataAnnotations of a contract (Required,
/// Range, MaxLength, WireValues …) are checked before the handler runs, and every failure is
/// reported at once as a 400 <see cref="RequestValidationException"/>. Rules that need the
/// database or cross several fields stay in the services.
/// </summary>
public static class RequestValidation
{
    /// <summary>Runs the check on the handler argument of type <typeparamref name="T"/>.</summary>
    public static RouteHandlerBuilder Validate<T>(this RouteHandlerBuilder builder) where T : class
        => builder.AddEndpointFilter(async (context, next) =>
        {
            var request = context.Arguments.OfType<T>().FirstOrDefault();
            var violations = request is null
                ? [new FieldViolation("body", "O corpo da requisição é obrigatório.")]
                : Check(request);
            if (violations.Count > 0)
            {
                throw new RequestValidationException(violations);
            }

            return await next(context);
        });

    /// <summary>
    /// Validates an object and the contract objects inside it (nested records and lists of them),
    /// naming each field by its JSON path, e.g. <c>people[1].label</c>.
    /// </summary>
    private static IReadOnlyList<FieldViolation> Check(object request)
    {
        var violations = new List<FieldViolation>();
        Check(request, "", violations, depth: 0);
        return violations;
    }

    private static void Check(object value, string path, List<FieldViolation> violations, int depth)
    {
        // Contracts are trees; the bound only guards against a cycle someone builds by hand.
        if (depth > 8)
        {
            return;
        }

        foreach (var property in value.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
        {
            if (property.GetIndexParameters().Length > 0)
            {
                continue;
            }

            var current = property.GetValue(value);
            var context = new ValidationContext(value) { MemberName = property.Name };
            foreach (var attribute in property.GetCustomAttributes<ValidationAttribute>(inherit: true))
            {
                if (attribute.GetValidationResult(current, context) is { } failure)
                {
                    violations.Add(new FieldViolation(Join(path, property.Name), Message(attribute, property.Name, current, failure)));
                }
            }

            // Nested contracts, alone or in lists, are checked with their own attributes.
            if (current is IEnumerable items and not string)
            {
                var index = 0;
                foreach (var item in items)
                {
                    if (item is not null && IsContract(item.GetType()))
                    {
                        Check(item, $"{Join(path, property.Name)}[{index}]", violations, depth + 1);
                    }

                    index++;
                }
            }
            else if (current is not null && IsContract(current.GetType()))
            {
                Check(current, Join(path, property.Name), violations, depth + 1);
            }
        }
    }

    /// <summary>
    /// The framework's default texts are English; the attributes the contracts use get their
    /// Portuguese form here. A message set on the attribute itself, and WireValues' own, are kept.
    /// </summary>
    private static string Message(ValidationAttribute attribute, string field, object? value, ValidationResult failure)
    {
        if (attribute.ErrorMessage is not null || attribute.ErrorMessageResourceType is not null || attribute is WireValuesAttribute)
        {
            return failure.ErrorMessage ?? "Valor inválido.";
        }

        var unit = value is string ? "caracteres" : "itens";
        return attribute switch
        {
            RequiredAttribute => $"O campo {field} é obrigatório.",
            // Range(1, long.MaxValue) is a lower bound only; its maximum is not worth reading.
            RangeAttribute { Maximum: double maximum } range when maximum >= 1e15 => $"O campo {field} deve ser no mínimo {range.Minimum}.",
            RangeAttribute range => $"O campo {field} deve estar entre {range.Minimum} e {range.Maximum}.",
            MaxLengthAttribute max => $"O campo {field} aceita no máximo {max.Length} {unit}.",
            MinLengthAttribute min => $"O campo {field} exige no mínimo {min.Length} {unit}.",
            StringLengthAttribute length => $"O campo {field} deve ter entre {length.MinimumLength} e {length.MaximumLength} caracteres.",
            RegularExpressionAttribute => $"O campo {field} está em formato inválido.",
            EmailAddressAttribute => $"O campo {field} não é um e-mail válido.",
            _ => failure.ErrorMessage ?? $"O campo {field} é inválido.",
        };
    }

    private static bool IsContract(Type type) =>
        type.Namespace == typeof(FieldViolation).Namespace && type is { IsClass: true };

    private static string Join(string path, string member)
    {
        var name = JsonNamingPolicy.CamelCase.ConvertName(member);
        return path.Length == 0 ? name : name.Length == 0 ? path : path + "." + name;
    }
}
