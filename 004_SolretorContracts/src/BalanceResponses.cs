using System;
using System.Collections.Generic;

namespace Solretor.Contracts;

/// <summary>A money adjustment (discount or surcharge) showing on a bill.</summary>
public sealed record AdjustmentResponse(
    Guid Id,
    string Kind,             // discount | surcharge
    long AmountCents,
    decimal? Rate,           // percent rate, or NULL for a flat amount
    string Reason,
    DateTimeOffset CreatedAt);

/// <summary>One part of a bill split.</summary>
public sealed record SplitPartResponse(
    Guid Id,
    string Method,           // cash | tab
    string Label,
    Guid? TabId,             // set for method=tab, null for cash
    long AmountCents,
    long PaidCents,
    bool Settled,
    IReadOnlyList<Guid> LineIds,
    long BalanceCents);      // amount - paid
