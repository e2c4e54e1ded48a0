/*
 * Immutable response records for a service session, nesting each joined table and the session's
 * tabs.
 */
namespace Solretor.Contracts;

public sealed record SessionTableResponse(
    Guid TableId,
    string Code,
    string Label,
    DateTimeOffset JoinedAt);

/// <summary>
/// Amounts are whole cents held as long; ClosedAt, Notes and WaiterName may be null.
/// </summary>
public sealed record SessionResponse(
    Guid Id,
    long Code,
    string Kind,
    string Status,
    int GuestCount,
    string? Notes,
    DateTimeOffset OpenedAt,
    DateTimeOffset? ClosedAt,
    Guid WaiterUserId,
    string? WaiterName,
    long SentTotalCents,
    long DraftTotalCents,
    long TotalCents,
    IReadOnlyList<SessionTableResponse> Tables,
    IReadOnlyList<TabResponse> Tabs);
