using System.ComponentModel.DataAnnotations;

namespace Solretor.Contracts;

/// <summary>Operational view of one waiter&apos;s service-fee entitlement for a session.</summary>
public sealed record ServiceFeeWaiterResponse(
    Guid WaiterUserId,
    string WaiterName,
    long AccruedCents,
    long PaidOutCents,
    long PendingCents,
    IReadOnlyList<ServiceFeeEntryResponse> Entries);

/// <summary>
/// Service-fee totals for a cash session (or “all open sessions” when
/// <see cref="CashSessionId"/> is null). <see cref="PendingCents"/> is per-waiter
/// (accrued − paid, floored at zero) summed — never aggregated accrued minus paid,
/// which would understate a waiter who over-collapsed.
/// </summary>
public sealed record ServiceFeeSummaryResponse(
    Guid? CashSessionId,
    long AccruedCents,
    long PaidOutCents,
    long PendingCents,
    IReadOnlyList<ServiceFeeWaiterResponse> Waiters);

/// <summary>
/// One audit log entry as returned to clients. EntityId, Reason and CorrelationId are nullable, so
/// consumers must accept entries that carry none of them. Action, EntityType and ActorSubject are
/// non-nullable strings. CreatedAt is a DateTimeOffset, so the offset is carried with the
/// timestamp.
/// </summary>
public sealed record AuditEntryResponse(
    Guid Id,
    string Action,
    string EntityType,
    Guid? EntityId,
    string ActorSubject,
    string? Reason,
    string? CorrelationId,
    DateTimeOffset CreatedAt);

/// <summary>Tenant cover-charge (coperto) configuration. Owner/admin only.</summary>
public sealed record CouvertSettingsRequest(
    bool Enabled,
    [property: Range(0, long.MaxValue)] long DefaultAmountCents,
    [property: Required] string DefaultStartsAt,
    [property: Required] string DefaultEndsAt,
    [property: Required] string Basis,
    string? ExemptAfter = null,
    [property: Range(1, 21)] int? ExemptChildrenMaxAge = null,
    bool WaiterMayExempt = false,
    bool PrintNotice = true,
    [property: Required] string PayoutMode = "FULL",
    [property: Range(typeof(decimal), "0", "1")] decimal? PayoutRate = null,
    IReadOnlyList<Guid>? AreaIds = null);
