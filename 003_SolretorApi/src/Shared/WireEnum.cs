using System.Text;
using Solretor.ServiceDefaults;

namespace Solretor.Api.Shared;

/// <summary>
/// The wire form of the domain enums: the member name in UPPER_SNAKE, so
/// <c>InPreparation</c> travels and is stored as <c>IN_PREPARATION</c> and <c>PixQr</c> as
/// <c>PIX_QR</c>. The same text goes to responses, requests and database columns
/// (<see cref="Infrastructure.WireEnumConverter{T}"/>), so renaming a member changes stored data.
/// </summary>
public static class WireEnum
{
    /// <summary>
    /// Both directions are computed once per enum type; parsing compares the wire text exactly,
    /// so "in_preparation" or "InPreparation" are not accepted.
    /// </summary>
    private static class Names<T> where T : struct, Enum
    {
        public static readonly IReadOnlyDictionary<T, string> ToWire =
            Enum.GetValues<T>().Distinct().ToDictionary(v => v, v => Snake(v.ToString()));

        public static readonly IReadOnlyDictionary<string, T> FromWire =
            ToWire.ToDictionary(p => p.Value, p => p.Key, StringComparer.Ordinal);
    }

    public static string ToWire<T>(this T value) where T : struct, Enum =>
        // A value outside the declared members (a cast integer) has no wire name; it is written
        // as its number so the mistake shows instead of disappearing.
        Names<T>.ToWire.TryGetValue(value, out var wire) ? wire : Convert.ToInt64(value).ToString();

    /// <summary>
    /// Refuses text that is not a wire value of <typeparamref name="T"/> with a 422 naming it:
    /// request text (a query value, a field with no WireValues check) reaches this unchecked.
    /// </summary>
    public static T Parse<T>(string value) where T : struct, Enum =>
        TryParse(value, out T parsed)
            ? parsed
            : throw new BusinessRuleException("invalid_value", $"'{value}' não é um valor válido de {typeof(T).Name}.");

    public static bool TryParse<T>(string? value, out T result) where T : struct, Enum
    {
        if (value is not null && Names<T>.FromWire.TryGetValue(value, out result))
        {
            return true;
        }

        result = default;
        return false;
    }

    /// <summary>PascalCase to UPPER_SNAKE: a word starts at each capital that follows a lower-case
    /// letter or digit, or that begins a new word after an acronym ("HTTPServer" → "HTTP_SERVER").</summary>
    private static string Snake(string name)
    {
        var text = new StringBuilder(name.Length + 8);
        for (var i = 0; i < name.Length; i++)
        {
            var c = name[i];
            if (i > 0 && char.IsUpper(c)
                && (char.IsLower(name[i - 1]) || char.IsDigit(name[i - 1])
                    || (i + 1 < name.Length && char.IsLower(name[i + 1]) && char.IsUpper(name[i - 1]))))
            {
                text.Append('_');
            }

            text.Append(char.ToUpperInvariant(c));
        }

        return text.ToString();
    }
}
