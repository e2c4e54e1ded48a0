namespace Solretor.Printing;

using System.Globalization;
using System.Text.Json;

/// <summary>
/// Case-insensitive reads of JSON written elsewhere in the product (payloads and printer
/// connections), whose property casing is not fixed. Missing and null values read as null.
/// </summary>
internal static class JsonFields
{
    /// <summary>The first of the named properties that is present and not null.</summary>
    public static JsonElement? Field(this JsonElement element, params string[] names)
    {
        if (element.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        foreach (var name in names)
        {
            foreach (var property in element.EnumerateObject())
            {
                if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase)
                    && property.Value.ValueKind != JsonValueKind.Null)
                {
                    return property.Value;
                }
            }
        }

        return null;
    }

    /// <summary>A string, or a number or boolean as written; blank text reads as null.</summary>
    public static string? Text(this JsonElement element, params string[] names) => element.Field(names) switch
    {
        { ValueKind: JsonValueKind.String } value => value.GetString()!.Trim() is { Length: > 0 } text ? text : null,
        { ValueKind: JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False } value => value.GetRawText(),
        _ => null
    };

    public static decimal? Number(this JsonElement element, params string[] names) => element.Field(names) switch
    {
        { ValueKind: JsonValueKind.Number } value => value.GetDecimal(),
        { ValueKind: JsonValueKind.String } value
            when decimal.TryParse(value.GetString(), NumberStyles.Number, CultureInfo.InvariantCulture, out var number) => number,
        _ => null
    };

    public static DateTimeOffset? Moment(this JsonElement element, params string[] names) =>
        element.Field(names) is { ValueKind: JsonValueKind.String } value && value.TryGetDateTimeOffset(out var moment)
            ? moment
            : null;

    public static IEnumerable<JsonElement> Items(this JsonElement element, params string[] names) =>
        element.Field(names) is { ValueKind: JsonValueKind.Array } array ? array.EnumerateArray() : [];
}
