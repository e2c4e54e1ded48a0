using Solretor.Desktop.Services;

namespace Solretor.Desktop.Controls;

/// <summary>The shape an <see cref="InputMask"/> keeps a box in.</summary>
public enum MaskKind
{
    /// <summary>Free text; the mask stays out of the way.</summary>
    None,
    /// <summary>An amount that is never negative: "1.234,56".</summary>
    Money,
    /// <summary>An amount that may be negative: "-1,50" (the minus key toggles the sign).</summary>
    SignedMoney,
}

/// <summary>
/// The text rules behind <see cref="InputMask"/>, kept apart from the control so they can be tested
/// alone. Digits fill in from the right like a cash register: typing 1, 2, 5, 0 shows 0,01 · 0,12 ·
/// 1,25 · 12,50. Every method returns the new text, or null to mean "refused, keep the old one".
/// </summary>
public static class NumericMask
{
    /// <summary>Eleven digits: up to 999.999.999,99.</summary>
    private const int MaxDigits = 11;

    /// <summary>
    /// The text shaped as the mask would have produced it. An empty box stays empty, so a
    /// placeholder still shows; an amount written any way <see cref="MoneyInput"/> reads ("12",
    /// "12,5", "1.234,56") keeps its value; anything else keeps just its digits, read as cents.
    /// </summary>
    public static string? Coerce(MaskKind kind, string? text)
    {
        if (kind == MaskKind.None || text is null)
        {
            return text;
        }

        if (text.Trim().Length == 0)
        {
            return string.Empty;
        }

        var negative = kind == MaskKind.SignedMoney && text.TrimStart().StartsWith('-');
        long cents;
        if (MoneyInput.TryParseSignedCents(text, out var parsed, out _))
        {
            cents = Math.Abs(parsed);
        }
        else
        {
            var digits = DigitsOf(text);
            if (digits.Length > MaxDigits)
            {
                digits = digits[..MaxDigits];
            }

            cents = digits.Length == 0 ? 0 : long.Parse(digits);
        }

        return Shape(negative, cents);
    }

    /// <summary>One more digit on the right; refused once the amount is as long as it may get.</summary>
    public static string? Type(MaskKind kind, string? text, char digit)
    {
        if (kind == MaskKind.None)
        {
            return (text ?? string.Empty) + digit;
        }

        if (!char.IsAsciiDigit(digit))
        {
            return null;
        }

        var digits = DigitsOf(text) + digit;
        if (digits.Length > MaxDigits)
        {
            return null;
        }

        return Shape(IsNegative(kind, text), long.Parse(digits));
    }

    /// <summary>
    /// The minus key: flips the sign of a signed amount (an empty box becomes "-0,00", ready for
    /// digits). Refused for amounts that cannot be negative.
    /// </summary>
    public static string? ToggleSign(MaskKind kind, string? text)
    {
        if (kind != MaskKind.SignedMoney)
        {
            return null;
        }

        var digits = DigitsOf(text);
        return Shape(!IsNegative(kind, text), digits.Length == 0 ? 0 : long.Parse(digits));
    }

    /// <summary>Takes the rightmost digit off; the last one leaves the box empty.</summary>
    public static string? Erase(MaskKind kind, string? text)
    {
        if (kind == MaskKind.None)
        {
            return string.IsNullOrEmpty(text) ? text : text[..^1];
        }

        var digits = DigitsOf(text);
        if (digits.Length <= 1)
        {
            return string.Empty;
        }

        return Shape(IsNegative(kind, text), long.Parse(digits[..^1]));
    }

    private static bool IsNegative(MaskKind kind, string? text) =>
        kind == MaskKind.SignedMoney && text?.TrimStart().StartsWith('-') == true;

    /// <summary>The digits of the text with leading zeros dropped: "0,05" → "5".</summary>
    private static string DigitsOf(string? text) =>
        new string((text ?? string.Empty).Where(char.IsAsciiDigit).ToArray()).TrimStart('0');

    private static string Shape(bool negative, long cents) =>
        (negative ? "-" : string.Empty) + MoneyInput.Format(cents);
}
