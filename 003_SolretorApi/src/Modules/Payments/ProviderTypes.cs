namespace Solretor.Api.Modules.Payments;

/// <summary>
/// Banco que recebe o Pix com cobrança própria (QR dinâmico) e avisa quando o cliente pagou. Sem
/// banco configurado, <see cref="NoPixBank"/> recusa e o caixa usa o QR estático da unidade.
/// </summary>
public interface IPixBank : IChargeProvider
{
}

/// <summary>
/// What a provider is told about a charge. Description and Pix key are only filled in when the
/// charge is started; status and cancel calls pass them empty.
/// </summary>
public sealed record ProviderCharge(
    Guid Id,
    string Reference,
    string? ProviderReference,
    PaymentMethod Method,
    long AmountCents,
    string Description,
    DateTimeOffset CreatedAt,
    string? PixKey,
    string? TerminalDevice);

/// <summary>What each payment method means for the drawer and for the books.</summary>
public static class PaymentMethodRules
{
    /// <summary>Courtesy takes no money: it needs a reason and accrues no service fee.</summary>
    public static bool IsCourtesy(PaymentMethod method) => method == PaymentMethod.Courtesy;

    /// <summary>Only cash goes through the drawer, with tendered amount and change.</summary>
    public static bool AffectsCashDrawer(PaymentMethod method) => method == PaymentMethod.Cash;
}

/// <summary>
/// Pix providers as the fiscal record tells them apart: <see cref="Manual"/> is the unit's static
/// QR, confirmed by the cashier with no bank behind it; any other provider credited the Pix itself.
/// </summary>
public static class PixProvider
{
    public const ChargeProvider Manual = ChargeProvider.PixQr;
}
