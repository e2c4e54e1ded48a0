/*
 * Response describing one ingredient's stock quantity against its minimum, with a below-minimum
 * flag.
 */
namespace Solretor.Contracts;

public sealed record StockLevelResponse(
    Guid IngredientId,
    string Name,
    string Unit,
    bool Active,
    decimal Quantity,
    decimal MinimumQuantity,
    bool BelowMinimum,
    DateTimeOffset? LastMovementAt);
