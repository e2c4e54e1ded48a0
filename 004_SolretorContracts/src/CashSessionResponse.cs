/*
 * Read-only record describing one cash register session: its status, balances, sales totals,
 * timestamps, notes, movements and conference lines, with all money in whole cents as long.
 */
namespace Solretor.Contracts;

public sealed record CashSessionResponse(
    Guid Id,
    Guid CashRegisterId,
    string CashRegisterName,
    string Status,
    long OpeningBalanceCents,
    long ExpectedBalanceCents,
    long? CountedBalanceCents,
    long? DifferenceCents,
    long? TotalDifferenceCents,
    long SalesCents,
    long ClosedBillsCount,
    DateTimeOffset OpenedAt,
    DateTimeOffset? ClosedAt,
    string? Notes,
    IReadOnlyList<CashMovementResponse> Movements,
    IReadOnlyList<ConferenceLine> Conference);
