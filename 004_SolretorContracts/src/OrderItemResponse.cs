/*
 * Immutable response record for one order line, carrying money as long cent amounts and nesting
 * its modifiers as a read-only list.
 */
using System;
using System.Collections.Generic;

namespace Solretor.Contracts;

/// <summary>
/// The property: target attaches WireValues to the generated Status property, not to the
/// constructor parameter.
/// </summary>
public sealed record OrderItemResponse(
    Guid Id,
    Guid ProductId,
    string ProductName,
    string VariationName,
    Guid? TabId,
    Guid? ProductionStationId,
    string ProductionStationName,
    int Quantity,
    long UnitPriceCents,
    long ModifiersPriceCents,
    long TotalPriceCents,
    [property: WireValues(typeof(OrderStatuses))]
    string Status,
    string Notes,
    DateTimeOffset? SubmittedAt,
    DateTimeOffset? PreparationStartedAt,
    DateTimeOffset? ReadyAt,
    DateTimeOffset? DeliveredAt,
    IReadOnlyList<ItemModifierResponse> Modifiers);
