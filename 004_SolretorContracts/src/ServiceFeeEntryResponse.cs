/*
 * Response record for one service fee entry in cents, with optional links to its payment, bill,
 * service session and tables.
 */
namespace Solretor.Contracts;

public sealed record ServiceFeeEntryResponse(
    Guid Id,
    string Kind,
    long AmountCents,
    DateTimeOffset CreatedAt,
    Guid? PaymentId,
    string? PaymentMethod,
    long? PaymentAmountCents,
    Guid? BillId,
    long? ServiceSessionCode,
    IReadOnlyList<string> TableLabels,
    bool FromDrawer,
    string? Reason);
