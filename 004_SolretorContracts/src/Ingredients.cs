/*
 * Ingredient request and response records; only the request carries validation attributes, and
 * Active may be omitted.
 */
using System.ComponentModel.DataAnnotations;

namespace Solretor.Contracts;

public sealed record IngredientRequest(
    [property: Required, MaxLength(120)] string Name,
    [property: Required] string Unit,
    bool? Active = null);

public sealed record IngredientResponse(Guid Id, string Name, string Unit, bool Active);
