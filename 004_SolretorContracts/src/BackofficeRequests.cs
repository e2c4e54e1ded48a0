/*
 * Records for back-office catalog edit requests. DataAnnotations attributes on their generated
 * properties let a validator check names, selection bounds and list sizes. A product request nests
 * variations, modifier groups with their options, and ingredients.
 */
using System.ComponentModel.DataAnnotations;

namespace Solretor.Contracts;

public sealed record CategoryRequest(
    [property: Required, MaxLength(120)] string Name,
    int? DisplayOrder = null,
    bool? Active = null);

/// <summary>
/// PriceDeltaCents has no range, so negative deltas pass validation, unlike BasePriceCents.
/// </summary>
public sealed record VariationRequest(
    [property: Required, MaxLength(120)] string Name,
    long PriceDeltaCents = 0,
    int? DisplayOrder = null);

public sealed record OptionRequest(
    [property: Required, MaxLength(120)] string Name,
    long PriceDeltaCents = 0,
    int? DisplayOrder = null);

/// <summary>
/// MinSelect and MaxSelect are checked separately, so nothing here rejects MinSelect above
/// MaxSelect, e.g. 5 and 2.
/// </summary>
public sealed record ModifierGroupRequest(
    [property: Required, MaxLength(120)] string Name,
    [property: Range(0, 50)] int MinSelect = 0,
    [property: Range(1, 50)] int MaxSelect = 1,
    bool Required = false,
    int? DisplayOrder = null,
    [property: MaxLength(50)] IReadOnlyList<OptionRequest>? Options = null);

/// <summary>
/// CategoryId is nullable so that Required can reject an omitted value, which would otherwise bind
/// as Guid.Empty and pass.
/// </summary>
public sealed record ProductRequest(
    [property: Required] Guid? CategoryId,
    [property: Required, MaxLength(64)] string Sku,
    [property: Required, MaxLength(200)] string Name,
    [property: MaxLength(1000)] string? Description = null,
    [property: Range(0, long.MaxValue)] long BasePriceCents = 0,
    [property: MaxLength(40)] string? DefaultStationCode = null,
    bool? Active = null,
    [property: MaxLength(50)] IReadOnlyList<VariationRequest>? Variations = null,
    [property: MaxLength(20)] IReadOnlyList<ModifierGroupRequest>? ModifierGroups = null,
    [property: MaxLength(50)] IReadOnlyList<RecipeItemRequest>? Ingredients = null);
