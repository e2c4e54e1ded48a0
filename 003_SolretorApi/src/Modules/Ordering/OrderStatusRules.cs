namespace Solretor.Api.Modules.Ordering;

/// <summary>How an order's status follows its items, and from where an item may be delivered.</summary>
public static class OrderStatusRules
{
    /// <summary>
    /// The order status implied by its items' statuses, cancelled items aside: any draft keeps it a
    /// draft; otherwise it is as far along as its least advanced item, except that any item past
    /// "sent" makes it in preparation. Every item cancelled makes it cancelled; with no items at
    /// all there is nothing to derive (null).
    /// </summary>
    public static OrderStatus? Derive(IEnumerable<OrderStatus> statuses)
    {
        var all = statuses.ToList();
        if (all.Count == 0) return null;

        var live = all.Where(s => s != OrderStatus.Cancelled).ToList();
        if (live.Count == 0) return OrderStatus.Cancelled;
        if (live.Contains(OrderStatus.Draft)) return OrderStatus.Draft;
        if (live.All(s => s == OrderStatus.Delivered)) return OrderStatus.Delivered;
        if (live.All(s => s is OrderStatus.Ready or OrderStatus.Delivered)) return OrderStatus.Ready;
        if (live.Any(s => s is OrderStatus.InPreparation or OrderStatus.Ready or OrderStatus.Delivered)) return OrderStatus.InPreparation;
        return OrderStatus.Submitted;
    }

    /// <summary>
    /// With the kitchen board the kitchen marks items ready, and only a ready item is delivered.
    /// Without it (print-only units) nobody marks them ready, so a sent or in-preparation item may
    /// be delivered straight away. Drafts, delivered and cancelled items never are.
    /// </summary>
    public static bool CanDeliverFrom(OrderStatus status, bool hasBoard)
        => hasBoard
            ? status == OrderStatus.Ready
            : status is OrderStatus.Submitted or OrderStatus.InPreparation or OrderStatus.Ready;
}
