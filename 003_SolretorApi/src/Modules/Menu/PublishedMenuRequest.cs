/*
 * Positional records nest a unit's menu as a tree: categories hold products, and each product
 * carries variations, option groups with integer minimum and maximum fields, and a list of hour
 * strings.
 */
namespace Solretor.Api.Modules.Menu;

public sealed record PublishedMenuRequest(
    Guid UnitId,
    string UnitName,
    IReadOnlyList<PublishedCategory> Categories);

public sealed record PublishedCategory(
    string Name,
    IReadOnlyList<PublishedProduct> Products);

/// <summary>
/// Every amount in these records, here and in variations and options, is a long count of cents, so
/// no fractional value can be expressed.
/// </summary>
public sealed record PublishedProduct(
    string Name,
    string Description,
    long PriceCents,
    bool Available,
    IReadOnlyList<PublishedVariation> Variations,
    IReadOnlyList<PublishedOptionGroup> Options,
    IReadOnlyList<string> Hours);

public sealed record PublishedVariation(
    string Name,
    long PriceCents);

public sealed record PublishedOptionGroup(
    string Name,
    int MinSelect,
    int MaxSelect,
    IReadOnlyList<PublishedOption> Choices);

public sealed record PublishedOption(
    string Name,
    long PriceDeltaCents);
