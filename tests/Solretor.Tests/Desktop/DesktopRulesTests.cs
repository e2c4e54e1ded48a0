/*
 * Unit checks of the till's pure helpers, needing no server or UI thread. They cover MoneyInput
 * reading and formatting typed amounts, Money and Labels formatting values for display,
 * NumericMask editing an amount digit by digit, and ServerAddress with StartupOptions resolving
 * the server address.
 */
using Solretor.Desktop.Controls;
using Solretor.Desktop.Services;

namespace Solretor.Tests.Desktop;

/// <summary>The till's own rules for what the operator types and reads: amounts, masks, labels, addresses.</summary>
public sealed class DesktopRulesTests
{
    [Fact]
    public void Amounts_are_read_the_ways_a_cashier_types_them_and_refused_with_a_reason()
    {
        // Comma and dot decimals are both accepted: "12.50" reads as 1250 cents. "1.234", with
        // three digits after the dot, is read as thousands, giving 123400 cents.
        foreach (var (typed, cents) in new[] { ("1.234,56", 123456L), ("R$ 12,50", 1250L), ("12.50", 1250L), ("1.234", 123400L) })
        {
            Assert.True(MoneyInput.TryParseCents(typed, out var read, out _), typed);
            Assert.Equal(cents, read);
        }

        // Each refusal comes with its own reason. For example, "1,234" fails because three digits
        // follow the comma.
        foreach (var (typed, error) in new[] { ("", "informe o valor."), ("-1", "o valor não pode ser negativo."),
                     ("1,234", "use no máximo dois dígitos de centavos."), ("12a", "valor inválido; use o formato 1.234,56."),
                     ("20.000.000,00", "valor alto demais.") })
        {
            Assert.False(MoneyInput.TryParseCents(typed, out _, out var reason), typed);
            Assert.Equal(error, reason);
        }

        Assert.True(MoneyInput.TryParseSignedCents("-1,50", out var delta, out _));
        Assert.Equal(-150, delta);
        // Rates are read as percentages with or without the sign: "12,5%" gives 0.125, and 101 is
        // outside 0 to 100.
        Assert.True(MoneyInput.TryParseRate("12,5%", out var rate, out _));
        Assert.Equal(0.125m, rate);
        Assert.False(MoneyInput.TryParseRate("101", out _, out var rateError));
        Assert.Equal("o percentual precisa estar entre 0% e 100%.", rateError);
        Assert.Equal(("-1,50", "1.234,56"), (MoneyInput.Format(-150), MoneyInput.Format(123456)));
        Assert.Equal(("R$ 1.234,56", "-R$ 12,50", "—"), (Money.Format(123456), Money.Format(-1250), Money.Format(null)));
        // FormatDelta puts a spaced sign before the amount and returns empty for zero.
        Assert.Equal(("+ R$ 2,00", "- R$ 1,50", ""), (Money.FormatDelta(200), Money.FormatDelta(-150), Money.FormatDelta(0)));
    }

    [Fact]
    public void The_amount_mask_fills_from_the_right_like_a_cash_register()
    {
        string? text = string.Empty;
        // Digits enter at the cents end: 1 gives 0,01, then 0,12, then 1,25, then 12,50. Erase
        // drops the last digit, and erasing 0,05 empties the field.
        foreach (var digit in "1250") text = NumericMask.Type(MaskKind.Money, text, digit);
        Assert.Equal("12,50", text);
        Assert.Equal("1,25", NumericMask.Erase(MaskKind.Money, text));
        Assert.Equal(string.Empty, NumericMask.Erase(MaskKind.Money, "0,05"));
        // Null means the keystroke is refused: a digit past the largest value, or a sign on an
        // unsigned money field.
        Assert.Null(NumericMask.Type(MaskKind.Money, "999.999.999,99", '9'));
        Assert.Null(NumericMask.ToggleSign(MaskKind.Money, "1,00"));
        Assert.Equal("-0,00", NumericMask.ToggleSign(MaskKind.SignedMoney, string.Empty));
        Assert.Equal("-12,50", NumericMask.Type(MaskKind.SignedMoney, "-1,25", '0'));
        // Coerce pads "12,5" to two decimals, keeps only the digits of "ab12" to give 0,12, and
        // turns blanks into empty.
        Assert.Equal(("12,50", "0,12", ""), (NumericMask.Coerce(MaskKind.Money, "12,5"),
            NumericMask.Coerce(MaskKind.Money, "ab12"), NumericMask.Coerce(MaskKind.Money, "  ")));
    }

    [Fact]
    public void Unknown_or_missing_wire_codes_still_show_and_numbers_read_as_people_percent_and_phone()
    {
        Assert.Equal("CODIGO_NOVO", Labels.PaymentMethod("CODIGO_NOVO"));
        Assert.Equal(Labels.Missing, Labels.BillStatus(" "));
        Assert.Equal("12,5%", Labels.Percent(0.125m));
        Assert.Equal(("1 pessoa", "3 pessoas"), (Labels.People(1), Labels.People(3)));
        // Eleven digits format as a mobile number and ten as a landline. Other input is only
        // trimmed.
        Assert.Equal(("(11) 98765-4321", "(11) 3456-7890", "123"), (Labels.Phone("11987654321"), Labels.Phone("1134567890"), Labels.Phone(" 123 ")));
    }

    [Fact]
    public void A_server_address_is_what_an_operator_types_and_the_command_line_wins()
    {
        // A bare host and port gets http, and any path is dropped.
        Assert.True(ServerAddress.TryNormalize(" 192.168.0.10:8090/caixa ", out var uri));
        Assert.Equal("http://192.168.0.10:8090/", uri!.ToString());
        Assert.Equal("http://192.168.0.10:8090", ServerAddress.Display(uri));
        Assert.False(ServerAddress.TryNormalize("ftp://servidor", out _));
        Assert.False(ServerAddress.TryNormalize("  ", out _));

        string? Environment(string name) => name == StartupOptions.ServerEnvironmentVariable ? "http://env:1" : null;
        // The last --server on the command line wins. A --server with no value falls back to the
        // environment variable, and a blank variable gives no override.
        Assert.Equal("http://a:1", StartupOptions.Parse(["--server", "http://b:1", "--server=http://a:1"], Environment).ServerUrlOverride);
        Assert.Equal("http://env:1", StartupOptions.Parse(["--server"], Environment).ServerUrlOverride);
        Assert.Null(StartupOptions.Parse([], _ => " ").ServerUrlOverride);
    }
}
