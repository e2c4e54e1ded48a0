namespace Solretor.Api.Modules.Ordering;

/// <summary>
/// A round of items sent from one service session (optionally for one tab). Its status is derived
/// from its items (<see cref="OrderStatusRules.Derive"/>), except for a whole-order cancel.
/// </summary>
public sealed class CustomerOrder
{
    public Guid Id { get; set; }
    public Guid OrganizationId { get; set; }
    public Guid RestaurantUnitId { get; set; }
    public Guid ServiceSessionId { get; set; }
    public Guid? TabId { get; set; }

    /// <summary>Sequential per unit (UnitSequences "customer_order").</summary>
    public long Number { get; set; }
    public OrderStatus Status { get; set; } = OrderStatus.Draft;
    public string? Notes { get; set; }
    public Guid CreatedByUserId { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset? SubmittedAt { get; set; }
    public DateTimeOffset? CancelledAt { get; set; }
    public string? CancelReason { get; set; }
}

/// <summary>
/// One product line of an order. Names and prices are copied from the menu when the item is added,
/// so later menu edits do not change it. Items share the order's statuses (<see cref="OrderStatus"/>).
/// </summary>
public sealed class OrderItem
{
    public Guid Id { get; set; }
    public Guid OrganizationId { get; set; }
    public Guid RestaurantUnitId { get; set; }
    public Guid OrderId { get; set; }
    public Guid? TabId { get; set; }
    public Guid ProductId { get; set; }
    public Guid? ProductVariationId { get; set; }
    public string ProductName { get; set; } = "";
    public string? VariationName { get; set; }
    public Guid? ProductionStationId { get; set; }
    public int Quantity { get; set; }

    /// <summary>Product price for this unit, variation included, in cents.</summary>
    public long UnitPriceCents { get; set; }

    /// <summary>Sum of the chosen modifiers' price deltas for one unit, in cents.</summary>
    public long ModifiersPriceCents { get; set; }

    /// <summary>(unit + modifiers) × quantity; kept by <see cref="RecalculateTotal"/>.</summary>
    public long TotalPriceCents { get; set; }
    public OrderStatus Status { get; set; } = OrderStatus.Draft;
    public string? Notes { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset? SubmittedAt { get; set; }
    public DateTimeOffset? PreparationStartedAt { get; set; }
    public DateTimeOffset? ReadyAt { get; set; }
    public DateTimeOffset? DeliveredAt { get; set; }
    public DateTimeOffset? CancelledAt { get; set; }
    public string? CancelReason { get; set; }

    /// <summary>Recomputes the stored total after a change of quantity or prices; overflow throws.</summary>
    public void RecalculateTotal()
        => TotalPriceCents = Solretor.ServiceDefaults.Money.OfCents(UnitPriceCents)
            .Plus(Solretor.ServiceDefaults.Money.OfCents(ModifiersPriceCents))
            .Times(Quantity).Cents;
}

/// <summary>A modifier chosen for an item, with the group and option names and price at order time.</summary>
public sealed class OrderItemModifier
{
    public Guid Id { get; set; }
    public Guid OrganizationId { get; set; }
    public Guid OrderItemId { get; set; }
    public Guid ModifierOptionId { get; set; }
    public string GroupName { get; set; } = "";
    public string OptionName { get; set; } = "";
    public long PriceDeltaCents { get; set; }
}
