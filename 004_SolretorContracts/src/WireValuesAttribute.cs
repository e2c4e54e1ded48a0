using System.ComponentModel.DataAnnotations;
using System.Reflection;

namespace Solretor.Contracts;

/// <summary>
/// Restricts a string to the public string constants of the named class, compared exactly. A null
/// value passes; Required is the attribute that refuses it.
/// </summary>
[AttributeUsage(AttributeTargets.Property | AttributeTargets.Parameter | AttributeTargets.Field)]
public sealed class WireValuesAttribute : ValidationAttribute
{
    public WireValuesAttribute(Type valuesType)
    {
        Values = valuesType.GetFields(BindingFlags.Public | BindingFlags.Static)
            .Where(f => f.IsLiteral && f.FieldType == typeof(string))
            .Select(f => (string)f.GetRawConstantValue()!)
            .ToArray();
    }

    public IReadOnlyList<string> Values { get; }

    public override bool IsValid(object? value) =>
        value is null || (value is string text && Values.Contains(text, StringComparer.Ordinal));

    public override string FormatErrorMessage(string name) =>
        $"O campo {name} deve ser um destes valores: {string.Join(", ", Values)}.";
}
