/*
 * Request shapes for stock entries, losses, counts and minimum levels, checked through
 * data-annotation attributes, plus the stock movement shape returned to callers.
 */
using System.ComponentModel.DataAnnotations;

namespace Solretor.Contracts;

/// <summary>
/// IngredientId is nullable so that an absent value fails Required instead of passing as an empty
/// Guid; quantity must be at least 0.001.
/// </summary>
public sealed record StockEntryRequest(
    [property: Required] Guid? IngredientId,
    [property: Range(typeof(decimal), "0.001", "1000000", ParseLimitsInInvariantCulture = true)] decimal Quantity,
    [property: Range(0, long.MaxValue)] long? CostCents = null,
    [property: MaxLength(400)] string? Reason = null);

/// <summary>
/// Unlike an entry, a loss must carry a Reason.
/// </summary>
public sealed record StockLossRequest(
    [property: Required] Guid? IngredientId,
    [property: Range(typeof(decimal), "0.001", "1000000", ParseLimitsInInvariantCulture = true)] decimal Quantity,
    [property: Required, MaxLength(400)] string Reason);

/// <summary>
/// A counted quantity may be zero, unlike entry and loss quantities.
/// </summary>
public sealed record StockCountRequest(
    [property: Required] Guid? IngredientId,
    [property: Range(typeof(decimal), "0", "10000000")] decimal CountedQuantity,
    [property: MaxLength(400)] string? Reason = null);

public sealed record StockMinimumRequest(
    [property: Range(typeof(decimal), "0", "10000000")] decimal MinimumQuantity);

public sealed record StockMovementResponse(
    Guid Id,
    Guid IngredientId,
    string IngredientName,
    string Unit,
    string Kind,
    decimal Quantity,
    long? CostCents,
    Guid? OrderItemId,
    string? Reason,
    string CreatedByName,
    DateTimeOffset CreatedAt);
