/*
 * Immutable couvert records: entries, a summary of accrued, paid-out and pending cent totals, and
 * an annotated payout request.
 */
using System.ComponentModel.DataAnnotations;

namespace Solretor.Contracts;

public sealed record CouvertEntryResponse(
    Guid Id,
    string Kind,
    long AmountCents,
    string Attraction,
    DateOnly? PerformsOn,
    Guid? BillId,
    long? ServiceSessionCode,
    bool FromDrawer,
    string? Reason,
    DateTimeOffset CreatedAt);

public sealed record CouvertSummaryResponse(
    Guid? CashSessionId,
    CouvertAttractionResponse Today,
    long AccruedCents,
    long PaidOutCents,
    long PendingCents,
    int ChargedPeople,
    int ExemptPeople,
    long ExemptCents,
    IReadOnlyList<CouvertEntryResponse> Entries);

/// <summary>
/// Validation rejects amounts below one cent and notes over 400 characters; FromDrawer defaults to
/// false.
/// </summary>
public sealed record CouvertPayoutRequest(
    [property: Range(1, long.MaxValue)] long AmountCents,
    bool FromDrawer = false,
    Guid? CashSessionId = null,
    [property: MaxLength(400)] string? Notes = null);
