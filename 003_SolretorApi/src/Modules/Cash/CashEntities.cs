/*
 * Data classes for cash handling: registers belonging to an organization and restaurant unit,
 * sessions opened on a register, movements recorded against a session, and per-payment-method
 * counts for a session. All money is held as whole cents in long fields. Only CashRegister and
 * CashSession implement IVersioned and carry a Version. Apart from the opening balance, a
 * session's balances are nullable, so they stay empty until something sets them.
 */
using Solretor.Api.Shared;
using Solretor.Api.Modules.Payments;

namespace Solretor.Api.Modules.Cash;

public sealed class CashRegister : IVersioned
{
    public Guid Id { get; set; }
    public Guid OrganizationId { get; set; }
    public Guid RestaurantUnitId { get; set; }
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public bool Active { get; set; } = true;
    public DateTimeOffset CreatedAt { get; set; }
    /// <summary>
    /// Version satisfies IVersioned.
    /// </summary>
    public long Version { get; set; }
}

public sealed class CashSession : IVersioned
{
    public Guid Id { get; set; }
    public Guid OrganizationId { get; set; }
    public Guid RestaurantUnitId { get; set; }
    public Guid CashRegisterId { get; set; }
    /// <summary>
    /// Status is set by code outside this class; nothing here changes it.
    /// </summary>
    public CashSessionStatus Status { get; set; }
    public long OpeningBalanceCents { get; set; }
    /// <summary>
    /// These three stay null until the session's balances are worked out; only the opening balance
    /// is required.
    /// </summary>
    public long? ExpectedBalanceCents { get; set; }
    public long? CountedBalanceCents { get; set; }
    public long? DifferenceCents { get; set; }
    public Guid OpenedByUserId { get; set; }
    public DateTimeOffset OpenedAt { get; set; }
    /// <summary>
    /// Closing fields are null while a session has not been closed.
    /// </summary>
    public Guid? ClosedByUserId { get; set; }
    public DateTimeOffset? ClosedAt { get; set; }
    public string? Notes { get; set; }
    public long Version { get; set; }
}

public sealed class CashMovement
{
    public Guid Id { get; set; }
    public Guid OrganizationId { get; set; }
    public Guid CashSessionId { get; set; }
    public CashMovementKind Kind { get; set; }
    public long AmountCents { get; set; }
    /// <summary>
    /// Optional link from a movement to a payment.
    /// </summary>
    public Guid? PaymentId { get; set; }
    public string? Reason { get; set; }
    public Guid CreatedByUserId { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
}

public sealed class CashSessionCount
{
    public Guid Id { get; set; }
    public Guid OrganizationId { get; set; }
    public Guid CashSessionId { get; set; }
    public PaymentMethod Method { get; set; }
    /// <summary>
    /// An optional category, so a count can be taken for a whole method or for one category within
    /// it.
    /// </summary>
    public Guid? PaymentCategoryId { get; set; }
    public long ExpectedCents { get; set; }
    public long CountedCents { get; set; }
    public long DifferenceCents { get; set; }
}
