/*
 * Request and response records for payments, payment categories, refunds and session reopening,
 * with their limits declared as data-annotation attributes on the generated properties.
 */
using System.ComponentModel.DataAnnotations;

namespace Solretor.Contracts;

/// <summary>
/// AmountCents must be at least 1, so zero or negative payments fail validation, while
/// TenderedCents may be zero.
/// </summary>
public sealed record RegisterPaymentRequest(
    [property: Required, WireValues(typeof(PaymentMethods))] string Method,
    [property: Range(1, long.MaxValue)] long AmountCents,
    [property: Range(0, long.MaxValue)] long? TenderedCents = null,
    Guid? CashSessionId = null,
    Guid? BillSplitPartId = null,
    [property: MaxLength(200)] string? Reference = null,
    [property: MaxLength(400)] string? Reason = null,
    Guid? CategoryId = null,
    [property: MaxLength(30)] string? CardBrand = null,
    [property: MaxLength(40)] string? AuthorizationCode = null,
    [property: MaxLength(40)] string? Nsu = null);

/// <summary>
/// DisplayOrder and Active are nullable, so callers may leave them unset.
/// </summary>
public sealed record PaymentCategoryRequest(
    [property: Required, MaxLength(60)] string Name,
    [property: Required] string Method,
    int? DisplayOrder = null,
    bool? Active = null,
    [property: MaxLength(18)] string? AcquirerCnpj = null);

public sealed record PaymentCategoryResponse(Guid Id, string Name, string Method, bool System, int DisplayOrder, bool Active, string? AcquirerCnpj = null);

/// <summary>
/// Refunds need at least one cent and a reason of up to 400 characters.
/// </summary>
public sealed record RefundRequest([property: Range(1, long.MaxValue)] long AmountCents, [property: Required, MaxLength(400)] string Reason);
public sealed record ReopenSessionRequest([property: Required, MaxLength(400)] string Reason);
