using System.ComponentModel.DataAnnotations;

namespace Solretor.Contracts;

/// <summary>Start a charge for a generic rail (Open Finance PIX, PayGo, …) chosen by channel and
/// method ids from the providers registry.</summary>
public sealed record StartChargeRequest(
    [property: Required] string Channel,
    [property: Required] string Method,
    [property: Range(1, long.MaxValue)] long AmountCents,
    Guid? CategoryId = null,
    Guid? BillSplitPartId = null,
    Guid? CashSessionId = null,
    [property: MaxLength(60)] string? TerminalDevice = null);

/// <summary>Operator/UI view of a payment charge.</summary>
public sealed record PaymentChargeResponse(
    Guid Id,
    Guid BillId,
    Guid? BillSplitPartId,
    [property: WireValues(typeof(ChargeChannels))] string Channel,
    string Provider,
    string ProviderName,
    string Method,
    Guid CategoryId,
    string CategoryName,
    [property: WireValues(typeof(ChargeStatuses))] string Status,
    long AmountCents,
    string Reference,
    string? QrPayload,
    IReadOnlyList<string>? QrModules,
    string Detail,
    string? CardBrand,
    string? AuthorizationCode,
    string? Nsu,
    Guid? PaymentId,
    DateTimeOffset CreatedAt,
    DateTimeOffset? ExpiresAt,
    DateTimeOffset? CompletedAt);

/// <summary>
/// Payment settings for the Pix static key and merchant data.
/// </summary>
public sealed record PaymentSettingsRequest(
    [property: MaxLength(77)] string? PixKey,
    [property: MaxLength(25)] string? PixMerchantName,
    [property: MaxLength(15)] string? PixMerchantCity);
