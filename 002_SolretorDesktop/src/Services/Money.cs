using System.Globalization;

namespace Solretor.Desktop.Services;

/// <summary>
/// Valores em centavos como o operador lê: "R$ 1.234,56". O servidor fala sempre em centavos
/// inteiros; só esta classe e <see cref="MoneyInput"/> conhecem vírgulas e casas decimais.
/// </summary>
public static class Money
{
    private static readonly NumberFormatInfo Br = CultureInfo.GetCultureInfo("pt-BR").NumberFormat;

    /// <summary>"R$ 1.234,56"; negativo "-R$ 12,50"; ausente "—".</summary>
    public static string Format(long? cents) => cents is { } value
        ? (value < 0 ? "-R$ " : "R$ ") + FormatNumber(Math.Abs(value))
        : Labels.Missing;

    /// <summary>Só o número, sem o símbolo: "1.234,56" (o valor esperado numa linha de contagem).</summary>
    public static string FormatNumber(long cents) => (cents / 100m).ToString("#,##0.00", Br);

    /// <summary>
    /// O quanto uma opção muda o preço: "+ R$ 2,00", "- R$ 1,50", e vazio quando não muda.
    /// </summary>
    public static string FormatDelta(long cents) => cents switch
    {
        0 => string.Empty,
        > 0 => "+ " + Format(cents),
        _ => "- " + Format(-cents),
    };
}

/// <summary>
/// Lê o que o operador digitou num campo de valor. Aceita "12", "12,5", "1.234,56", "R$ 12,50" e
/// o ponto decimal de quem digita "12.50"; devolve centavos. As mensagens de erro completam
/// "Campo: …".
/// </summary>
public static class MoneyInput
{
    /// <summary>The largest amount accepted: R$ 10 milhões, far beyond any bill.</summary>
    private const long MaxCents = 1_000_000_000;

    /// <summary>Um valor positivo ou zero.</summary>
    public static bool TryParseCents(string? text, out long cents, out string error)
    {
        if (!TryParseSignedCents(text, out cents, out error))
        {
            return false;
        }

        if (cents < 0)
        {
            cents = 0;
            error = "o valor não pode ser negativo.";
            return false;
        }

        return true;
    }

    /// <summary>Um valor que pode ser negativo (o desconto de uma opção, "-1,50").</summary>
    public static bool TryParseSignedCents(string? text, out long cents, out string error)
    {
        cents = 0;
        error = string.Empty;
        var raw = (text ?? string.Empty).Replace("R$", string.Empty, StringComparison.OrdinalIgnoreCase).Trim();
        if (raw.Length == 0)
        {
            error = "informe o valor.";
            return false;
        }

        var negative = raw.StartsWith('-');
        raw = raw.TrimStart('-', '+').Trim();
        if (!TryParseAmount(raw, out var amount))
        {
            error = "valor inválido; use o formato 1.234,56.";
            return false;
        }

        if (decimal.Round(amount, 2) != amount)
        {
            error = "use no máximo dois dígitos de centavos.";
            return false;
        }

        var value = (long)(amount * 100m);
        if (value > MaxCents)
        {
            error = "valor alto demais.";
            return false;
        }

        cents = negative ? -value : value;
        return true;
    }

    /// <summary>
    /// Um percentual digitado ("10", "12,5") como fração para o servidor (0,10; 0,125), entre 0% e
    /// 100% e com até duas casas.
    /// </summary>
    public static bool TryParseRate(string? text, out decimal rate, out string error)
    {
        rate = 0m;
        error = string.Empty;
        var raw = (text ?? string.Empty).Replace("%", string.Empty).Trim();
        if (raw.Length == 0)
        {
            error = "informe o percentual.";
            return false;
        }

        if (!TryParseAmount(raw, out var percent))
        {
            error = "percentual inválido; use um número como 10 ou 12,5.";
            return false;
        }

        if (percent > 100m)
        {
            error = "o percentual precisa estar entre 0% e 100%.";
            return false;
        }

        if (decimal.Round(percent, 2) != percent)
        {
            error = "use no máximo duas casas decimais no percentual.";
            return false;
        }

        rate = percent / 100m;
        return true;
    }

    /// <summary>O texto que um campo de valor recebe de volta: "1.234,56", sem o símbolo.</summary>
    public static string Format(long cents) => cents < 0
        ? "-" + Money.FormatNumber(-cents)
        : Money.FormatNumber(cents);

    /// <summary>
    /// A positive number in either notation. With a comma, the comma is the decimal mark and dots
    /// group thousands; without one, a single dot followed by one or two digits is a decimal mark
    /// and any other dot groups thousands.
    /// </summary>
    internal static bool TryParseAmount(string raw, out decimal amount)
    {
        amount = 0m;
        if (raw.Length == 0 || raw.Any(c => !char.IsAsciiDigit(c) && c is not ('.' or ',')))
        {
            return false;
        }

        string normalized;
        if (raw.Contains(','))
        {
            if (raw.Count(c => c == ',') > 1)
            {
                return false;
            }

            normalized = raw.Replace(".", string.Empty).Replace(',', '.');
        }
        else
        {
            var lastDot = raw.LastIndexOf('.');
            var decimals = lastDot < 0 ? -1 : raw.Length - lastDot - 1;
            normalized = raw.Count(c => c == '.') == 1 && decimals is 1 or 2
                ? raw
                : raw.Replace(".", string.Empty);
        }

        return decimal.TryParse(normalized, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out amount);
    }
}
