/*
 * Immutable response record for a whole order, nesting its line items as OrderItemResponse records
 * alongside a long cent total.
 */
using System;
using System.Collections.Generic;

namespace Solretor.Contracts;

public sealed record OrderResponse(
    Guid Id,
    long Number,
    Guid ServiceSessionId,
    Guid? TabId,
    [property: WireValues(typeof(OrderStatuses))]
    string Status,
    string Notes,
    DateTimeOffset CreatedAt,
    DateTimeOffset? SubmittedAt,
    long TotalCents,
    IReadOnlyList<OrderItemResponse> Items);
