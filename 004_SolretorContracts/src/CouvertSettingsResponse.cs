namespace Solretor.Contracts;

/// <summary>Estado y ajustes del couvert por unidad.</summary>
public sealed record CouvertSettingsResponse(
    Guid RestaurantUnitId,
    bool Enabled,
    long DefaultAmountCents,
    string DefaultStartsAt,
    string DefaultEndsAt,
    string Basis,
    string ExemptAfter,
    int? ExemptChildrenMaxAge,
    bool WaiterMayExempt,
    bool PrintNotice,
    string PayoutMode,
    decimal? PayoutRate,
    IReadOnlyList<Guid> AreaIds,
    CouvertAttractionResponse? Today);
