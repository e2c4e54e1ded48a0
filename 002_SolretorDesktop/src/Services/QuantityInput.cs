using System.Globalization;

namespace Solretor.Desktop.Services;

/// <summary>As unidades de medida do estoque, com os códigos do servidor.</summary>
public static class MeasureUnits
{
    public const string Kilogram = "KG";
    public const string Gram = "G";
    public const string Liter = "L";
    public const string Milliliter = "ML";
    public const string Unit = "UN";

    /// <summary>Na ordem em que o servidor as declara.</summary>
    public static IReadOnlyList<string> All { get; } = [Kilogram, Gram, Liter, Milliliter, Unit];
}

/// <summary>
/// Quantidades de estoque e de ficha técnica: "1,5", "0,250", "12". Até três casas decimais (um
/// grama num quilo).
/// </summary>
public static class QuantityInput
{
    private static readonly CultureInfo Br = CultureInfo.GetCultureInfo("pt-BR");

    public static bool TryParse(string? text, out decimal quantity, out string error)
    {
        quantity = 0m;
        error = string.Empty;
        var raw = (text ?? string.Empty).Trim();
        if (raw.Length == 0)
        {
            error = "informe a quantidade.";
            return false;
        }

        var negative = raw.StartsWith('-');
        raw = raw.TrimStart('-').Trim();
        // A comma is the decimal mark; a lone dot is accepted as one too, since no quantity here
        // reaches the thousands that dots would group.
        var normalized = raw.Contains(',') ? raw.Replace(".", string.Empty).Replace(',', '.') : raw;
        if (raw.Length == 0 || normalized.Count(c => c == '.') > 1
            || normalized.Any(c => !char.IsAsciiDigit(c) && c != '.')
            || !decimal.TryParse(normalized, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var value))
        {
            error = "quantidade inválida; use um número como 1,5.";
            return false;
        }

        if (decimal.Round(value, 3) != value)
        {
            error = "use no máximo três casas decimais.";
            return false;
        }

        quantity = negative ? -value : value;
        return true;
    }

    /// <summary>"1,5", "0,25", "12": sem zeros à direita.</summary>
    public static string Format(decimal quantity) => quantity.ToString("0.###", Br);

    /// <summary>A abreviação da unidade: "kg", "g", "L", "ml", "un".</summary>
    public static string UnitLabel(string? unit) => unit switch
    {
        MeasureUnits.Kilogram => "kg",
        MeasureUnits.Gram => "g",
        MeasureUnits.Liter => "L",
        MeasureUnits.Milliliter => "ml",
        MeasureUnits.Unit => "un",
        null or "" => string.Empty,
        _ => unit.ToLowerInvariant(),
    };

    /// <summary>"1,5 kg", "12 un".</summary>
    public static string WithUnit(decimal quantity, string? unit)
    {
        var label = UnitLabel(unit);
        return label.Length == 0 ? Format(quantity) : Format(quantity) + " " + label;
    }
}
