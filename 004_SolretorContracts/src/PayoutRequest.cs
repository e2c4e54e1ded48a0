/*
 * Request to pay a waiter an amount in cents, validated by data annotations and optionally drawn
 * from a cash session's drawer.
 */
using System.ComponentModel.DataAnnotations;

namespace Solretor.Contracts;

public sealed record PayoutRequest(
    [property: Required] Guid? WaiterUserId,
    [property: Range(1, long.MaxValue)] long AmountCents,
    bool FromDrawer = false,
    Guid? CashSessionId = null,
    [property: MaxLength(400)] string? Notes = null);
