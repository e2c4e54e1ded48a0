/*
 * Defines string codes for session kinds, session and tab statuses and bill split methods, plus
 * request records for opening a session, attaching or transferring tables, assigning a waiter and
 * creating a tab, whose attributes bound their fields.
 */
using System.ComponentModel.DataAnnotations;

namespace Solretor.Contracts;

public static class SessionKinds
{
    public const string DineIn = "DINE_IN";
    public const string Counter = "COUNTER";
    public const string Takeaway = "TAKEAWAY";
}

public static class SessionStatuses
{
    public const string Open = "OPEN";
    public const string AwaitingPayment = "AWAITING_PAYMENT";
    public const string Closed = "CLOSED";
    public const string Cancelled = "CANCELLED";
}

public static class TabStatuses
{
    public const string Open = "OPEN";
    public const string Closed = "CLOSED";
}

public static class SplitMethods
{
    public const string Equal = "EQUAL";
    public const string ByItem = "BY_ITEM";
    public const string ByTab = "BY_TAB";
    public const string ByAmount = "BY_AMOUNT";
}

/// <summary>
/// Kind carries WireValues over SessionKinds; GuestCount, when given, must lie from 0 to 999, and a
/// null count passes the Range check.
/// </summary>
public sealed record OpenSessionRequest(
    [property: WireValues(typeof(SessionKinds))] string? Kind,
    IReadOnlyList<Guid>? TableIds,
    [property: Range(0, 999)] int? GuestCount,
    [property: MaxLength(1000)] string? Notes,
    [property: MaxLength(120)] string? FirstTabLabel);

/// <summary>
/// Required rejects a null TableId, so the nullable Guid makes a missing value fail validation
/// instead of arriving as Guid.Empty.
/// </summary>
public sealed record AttachTableRequest([property: Required] Guid? TableId);

public sealed record TransferTableRequest(
    [property: Required] Guid? FromTableId,
    [property: Required] Guid? ToTableId);

/// <summary>A null waiter takes the assignment away.</summary>
public sealed record AssignWaiterRequest(Guid? WaiterUserId);

public sealed record CreateTabRequest(
    [property: Required, MaxLength(120)] string Label,
    bool? Group = null);
