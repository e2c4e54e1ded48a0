/*
 * Flattens one order item, together with its parent order, into a row for an order list. All texts
 * are computed once in the constructor from the responses. Remove and move commands exist only
 * when delegates are passed in, and the move command is also withheld for cancelled items. The row
 * passes itself to those delegates, so the owner decides what removing or moving does.
 */
using CommunityToolkit.Mvvm.Input;
using Solretor.Contracts;
using Solretor.Desktop.Services;

namespace Solretor.Desktop.ViewModels;

public sealed class OrderLineViewModel
{
    public OrderLineViewModel(OrderResponse order, OrderItemResponse item,
        Func<OrderLineViewModel, Task> remove, string? tabLabel = null, Action<OrderLineViewModel>? move = null)
    {
        TabId = item.TabId;
        OrderId = order.Id;
        OrderNumber = order.Number;
        ItemId = item.Id;
        Quantity = item.Quantity;
        Name = item.ProductName;
        Status = item.Status;
        StatusText = Labels.OrderItemStatus(item.Status);
        TotalText = Money.Format(item.TotalPriceCents);
        // Detail parts appear in this order: tab label (inserted first at the end), variation,
        // modifier option names, then notes, joined by " · ". Example: tab "5", variation
        // "Grande", modifier "Bacon" gives "Comanda: 5 · Grande · Bacon".
        var details = new List<string>();
        if (!string.IsNullOrWhiteSpace(item.VariationName))
            details.Add(item.VariationName);
        details.AddRange((item.Modifiers ?? []).Select(m => m.OptionName));
        if (!string.IsNullOrWhiteSpace(item.Notes))
            details.Add("Obs.: " + item.Notes);
        if (tabLabel is not null)
            details.Insert(0, "Comanda: " + tabLabel);
        DetailsText = string.Join(" · ", details);
        // Cancelled items get no MoveCommand, so CanMove is false for them.
        if (move is not null && Status != "CANCELLED")
            MoveCommand = new RelayCommand(() => move(this));
        // RemoveCommand stays null when no remove delegate is given.
        if (remove is not null)
            RemoveCommand = new AsyncRelayCommand(() => remove(this));
    }

    public Guid OrderId { get; }
    public long OrderNumber { get; }
    public Guid ItemId { get; }
    public int Quantity { get; }
    public string QuantityText => $"{Quantity}×";
    public string Name { get; }
    public string DetailsText { get; }
    public bool HasDetails => !string.IsNullOrEmpty(DetailsText);
    public string TotalText { get; }
    public string Status { get; }
    public string StatusText { get; }
    public string OrderText => $"Pedido {OrderNumber}";
    /// <summary>
    /// Example: order 12 with details "Grande" gives "Pedido 12 · Grande", and with no details just
    /// "Pedido 12".
    /// </summary>
    public string OrderAndDetailsText => HasDetails ? OrderText + " · " + DetailsText : OrderText;
    /// <summary>
    /// These flags compare the raw status string, while StatusText holds the label shown for it.
    /// </summary>
    public bool IsSubmitted => Status == "SUBMITTED";
    public bool IsInPreparation => Status == "IN_PREPARATION";
    public bool IsReady => Status == "READY";
    public bool IsDelivered => Status == "DELIVERED";
    public bool IsCancelled => Status == "CANCELLED";
    public IAsyncRelayCommand? RemoveCommand { get; }
    public Guid? TabId { get; }
    public IRelayCommand? MoveCommand { get; }
    public bool CanMove => MoveCommand is not null;
    public string MoveAccessibleName => "Mover " + Name + " para outra comanda";
    public string AccessibleName => $"{Quantity} {Name}, {TotalText}, {StatusText}";
    public string RemoveAccessibleName => "Remover " + Name + " do rascunho";
}
