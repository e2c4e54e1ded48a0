using Solretor.Api.Shared;
using Solretor.Contracts;

namespace Solretor.Api.Modules.Stock;

/// Um insumo do cadastro da organização.
public sealed class Ingredient : IVersioned
{
    /// <summary>
    /// Catalogue entries belong to the organization, not to a unit; per-unit data lives in
    /// StockSetting and StockMovement.
    /// </summary>
    public Guid Id { get; set; }
    public Guid OrganizationId { get; set; }
    public string Name { get; set; } = "";
    public MeasureUnit Unit { get; set; }
    public bool Active { get; set; } = true;
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
    /// Contador do optimistic locking (ADR-028).
    public long Version { get; set; }
}

/// A ficha técnica de um produto vendido: para produzir 1 unidade dele,
/// consome-se `Quantity` do insumo `IngredientId`.
public sealed class ProductIngredient
{
    public Guid Id { get; set; }
    public Guid OrganizationId { get; set; }
    public Guid ProductId { get; set; }
    public Guid IngredientId { get; set; }
    /// Quantidade do insumo (na unidade desse insumo) consumida por 1 unidade do produto.
    public decimal Quantity { get; set; }
}

/// Configuração de estoque de um insumo em uma unidade (ADR-016).
public sealed class StockSetting : IVersioned
{
    public Guid Id { get; set; }
    public Guid OrganizationId { get; set; }
    public Guid RestaurantUnitId { get; set; }
    public Guid IngredientId { get; set; }
    /// <summary>
    /// Expressed in the ingredient's own measure unit.
    /// </summary>
    public decimal MinimumQuantity { get; set; }
    /// Contador do optimistic locking do mínimo de estoque (ADR-028).
    public long Version { get; set; }
}

/// Movimentação de estoque de um insumo em uma unidade (ADR-016).
public sealed class StockMovement
{
    public Guid Id { get; set; }
    public Guid OrganizationId { get; set; }
    public Guid RestaurantUnitId { get; set; }
    public Guid IngredientId { get; set; }
    public StockMovementKind Kind { get; set; }
    /// <summary>
    /// Measured in the ingredient's unit; the kind says whether it is an entry, loss, count or
    /// consumption.
    /// </summary>
    public decimal Quantity { get; set; }
    /// Preço da compra em centavos.
    public long? CostCents { get; set; }
    /// Item do pedido que consumiu o estoque, quando houver.
    public Guid? OrderItemId { get; set; }
    public string? Reason { get; set; }
    /// <summary>
    /// The user who recorded the movement, kept for traceability.
    /// </summary>
    public Guid CreatedByUserId { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
}
