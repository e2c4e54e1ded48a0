using System;
using System.Collections.Generic;

namespace Solretor.Contracts;

/// <summary>
/// The consumption statement of a service session: its lines, the <see cref="SubtotalCents">subtotal</see>,
/// the service fee, the <see cref="CouvertCents">table charge</see> and the total.
/// </summary>
public sealed record ConsumptionStatementResponse(
    Guid ServiceSessionId,
    long SessionCode,
    IReadOnlyList<string> Tables,
    int GuestCount,
    DateTimeOffset OpenedAt,
    DateTimeOffset PrintedAt,
    IReadOnlyList<StatementLineResponse> Lines,
    long SubtotalCents,
    decimal ServiceFeeRate,
    long ServiceFeeCents,
    long CouvertCents,
    string? CouvertAttraction,
    long TotalCents,
    bool FiscalDocument = false);

/// <summary>
/// One consumption line of a statement, with a flag for lines that are still pending.
/// </summary>
public sealed record StatementLineResponse(
    string Description,
    int Quantity,
    long UnitPriceCents,
    long TotalCents,
    bool Pending);
