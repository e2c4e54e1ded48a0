namespace Solretor.Api.Modules.Menu;

/// <summary>
/// A product choice priced by the menu for the current unit (<see cref="MenuCatalog.PriceAsync"/>):
/// names and prices come from the catalog, never from the order request. UnitPriceCents already
/// includes the variation's delta; ModifiersPriceCents is the sum of the chosen options.
/// </summary>
public sealed record PricedSelection(
    Guid ProductId,
    string ProductName,
    Guid? VariationId,
    string? VariationName,
    long UnitPriceCents,
    long ModifiersPriceCents,
    Guid? ProductionStationId,
    IReadOnlyList<PricedModifier> Modifiers);

/// <summary>One chosen modifier option, with its group's name and its price delta in cents.</summary>
public sealed record PricedModifier(
    Guid OptionId,
    string GroupName,
    string OptionName,
    long PriceDeltaCents);
