/*
 * Carries one bill's state to callers: money as whole cents alongside a decimal service fee rate,
 * couvert details, open and close times, waiter, and nested lists of lines, adjustments, splits,
 * payments and charges.
 */
namespace Solretor.Contracts;

/// <summary>
/// Charges defaults to null when omitted, so readers must handle null as well as empty; record
/// equality compares the list members by reference, not by content.
/// </summary>
public sealed record BillResponse(
    Guid Id,
    Guid ServiceSessionId,
    string Status,
    long SubtotalCents,
    long ItemDiscountCents,
    long BillDiscountCents,
    long SurchargeCents,
    decimal ServiceFeeRate,
    long ServiceFeeCents,
    long CouvertCents,
    long CouvertUnitCents,
    int CouvertPeople,
    int CouvertExemptPeople,
    bool CouvertWaived,
    string CouvertAttraction,
    long TotalCents,
    long PaidCents,
    long RefundedCents,
    long BalanceCents,
    DateTimeOffset IssuedAt,
    DateTimeOffset? ClosedAt,
    Guid? WaiterUserId,
    string WaiterName,
    IReadOnlyList<BillLineResponse> Lines,
    IReadOnlyList<AdjustmentResponse> Adjustments,
    IReadOnlyList<SplitPartResponse> Splits,
    IReadOnlyList<PaymentResponse> Payments,
    IReadOnlyList<PaymentChargeResponse>? Charges = null);
