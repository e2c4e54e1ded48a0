/*
 * Defines product request and response contracts: one read-only detail record, and two request
 * records whose properties carry DataAnnotations validation attributes. The request records
 * declare their constructors and properties explicitly so the attributes sit on the properties,
 * and they add Deconstruct methods to keep positional unpacking.
 */
using System.ComponentModel.DataAnnotations;

namespace Solretor.Contracts;

/// <summary>
/// The nullable Unit fields sit beside the base price and station values, and EffectivePriceCents
/// is supplied by the caller rather than computed here.
/// </summary>
public sealed record ProductDetailResponse(
    Guid Id,
    Guid CategoryId,
    string Sku,
    string Name,
    string? Description,
    long BasePriceCents,
    string? DefaultStationCode,
    bool Active,
    long? UnitPriceCents,
    bool? UnitAvailable,
    Guid? UnitProductionStationId,
    long EffectivePriceCents,
    IReadOnlyList<VariationResponse> Variations,
    IReadOnlyList<ModifierGroupResponse> ModifierGroups,
    IReadOnlyList<RecipeItemResponse> Recipe);

public sealed record ProductUpdateRequest
{
    public ProductUpdateRequest(
        Guid? CategoryId,
        string Sku,
        string Name,
        string? Description = null,
        long BasePriceCents = 0,
        string? DefaultStationCode = null,
        bool? Active = null)
    {
        this.CategoryId = CategoryId;
        this.Sku = Sku;
        this.Name = Name;
        this.Description = Description;
        this.BasePriceCents = BasePriceCents;
        this.DefaultStationCode = DefaultStationCode;
        this.Active = Active;
    }

    /// <summary>
    /// Declared as Guid? so that a missing value stays null and fails Required, because a plain
    /// Guid would default to Guid.Empty and pass.
    /// </summary>
    [Required]
    public Guid? CategoryId { get; init; }

    [Required, MaxLength(64)]
    public string Sku { get; init; }

    [Required, MaxLength(200)]
    public string Name { get; init; }

    [MaxLength(1000)]
    public string? Description { get; init; }

    /// <summary>
    /// Rejects negative prices, while an omitted price defaults to 0, which passes.
    /// </summary>
    [Range(0, long.MaxValue)]
    public long BasePriceCents { get; init; }

    [MaxLength(40)]
    public string? DefaultStationCode { get; init; }

    /// <summary>
    /// Nullable, so an absent value is distinguishable from an explicit false.
    /// </summary>
    public bool? Active { get; init; }

    /// <summary>
    /// The out parameters follow the constructor's order, so var (categoryId, sku, ...) = request
    /// unpacks in the same order as construction.
    /// </summary>
    public void Deconstruct(
        out Guid? CategoryId,
        out string Sku,
        out string Name,
        out string? Description,
        out long BasePriceCents,
        out string? DefaultStationCode,
        out bool? Active)
    {
        CategoryId = this.CategoryId;
        Sku = this.Sku;
        Name = this.Name;
        Description = this.Description;
        BasePriceCents = this.BasePriceCents;
        DefaultStationCode = this.DefaultStationCode;
        Active = this.Active;
    }
}

public sealed record UnitSettingRequest
{
    public UnitSettingRequest(
        Guid? ProductId,
        long? PriceCents = null,
        bool? Available = null,
        Guid? ProductionStationId = null)
    {
        this.ProductId = ProductId;
        this.PriceCents = PriceCents;
        this.Available = Available;
        this.ProductionStationId = ProductionStationId;
    }

    [Required]
    public Guid? ProductId { get; init; }

    /// <summary>
    /// RangeAttribute treats null as valid, so only a supplied price must be non-negative.
    /// </summary>
    [Range(0, long.MaxValue)]
    public long? PriceCents { get; init; }

    public bool? Available { get; init; }

    public Guid? ProductionStationId { get; init; }

    public void Deconstruct(
        out Guid? ProductId,
        out long? PriceCents,
        out bool? Available,
        out Guid? ProductionStationId)
    {
        ProductId = this.ProductId;
        PriceCents = this.PriceCents;
        Available = this.Available;
        ProductionStationId = this.ProductionStationId;
    }
}
