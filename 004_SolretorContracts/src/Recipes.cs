/*
 * Recipe contracts: a request lists ingredient quantities, and the response echoes each item with
 * ingredient name and unit.
 */
using System.ComponentModel.DataAnnotations;

namespace Solretor.Contracts;

public sealed record RecipeItemRequest(
    [property: Required] Guid? IngredientId,
    [property: Range(typeof(decimal), "0.001", "1000000", ParseLimitsInInvariantCulture = true)] decimal Quantity);

public sealed record RecipeRequest(
    [property: Required, MaxLength(50)] IReadOnlyList<RecipeItemRequest> Items);

public sealed record RecipeItemResponse(Guid IngredientId, string IngredientName, string Unit, decimal Quantity);

public sealed record RecipeResponse(Guid ProductId, string ProductName, IReadOnlyList<RecipeItemResponse> Items);
