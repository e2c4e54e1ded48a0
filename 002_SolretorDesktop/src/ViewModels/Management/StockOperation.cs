/*
 * Turns stock level and stock movement responses into display rows whose texts and flags are all
 * computed once in the constructor and never change afterwards. A level row pairs the balance with
 * its minimum and a single status word. A movement row signs the quantity, flags outflows and
 * joins date, author, cost and reason into one line. KindLabel maps the server's English movement
 * codes to Portuguese labels and passes unknown codes through unchanged.
 */
using System.Linq;
using System.Net.Http;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Solretor.Contracts;
using Solretor.Desktop.Services;

namespace Solretor.Desktop.ViewModels.Management;

/// A unit choice: the stored code and the label shown.
public sealed record UnitOption(string Code, string Label);

/// One row of the stock screen: the balance and whether it sits below the par.
public sealed class StockLevelRowViewModel
{
    public StockLevelRowViewModel(StockLevelResponse level)
    {
        Level = level;
        QuantityText = QuantityInput.WithUnit(level.Quantity, level.Unit);
        MinimumText = QuantityInput.WithUnit(level.MinimumQuantity, level.Unit);
        IsNegative = level.Quantity < 0m;
        IsBelowMinimum = level.BelowMinimum;
        // Checks go in priority order: a negative balance wins over below-minimum, which wins over
        // active, so quantity -2 with BelowMinimum true shows "Negativo", and "Inativo" appears
        // only when none of the earlier cases apply.
        StatusText = level.Quantity < 0m ? "Negativo"
            : level.BelowMinimum ? "Abaixo do mínimo"
            : level.Active ? "OK"
            : "Inativo";
        LastMovementText = level.LastMovementAt is { } lastMovementAt
            ? "última movimentação " + Labels.DateTime(lastMovementAt)
            : "sem movimentações";
    }

    public StockLevelResponse Level { get; }
    public Guid IngredientId => Level.IngredientId;
    public string Name => Level.Name;
    public decimal Quantity => Level.Quantity;
    public string QuantityText { get; }
    public string MinimumText { get; }
    public bool IsNegative { get; }
    public bool IsBelowMinimum { get; }
    public string StatusText { get; }
    public string LastMovementText { get; }
    public string AccessibleName => $"{Name}: {QuantityText}, mínimo {MinimumText}, {StatusText}";
}

/// One row of the ingredient's movement history.
public sealed class StockMovementRowViewModel
{
    public StockMovementRowViewModel(StockMovementResponse movement)
    {
        KindText = KindLabel(movement.Kind);
        // Only positive quantities get an explicit "+", so a zero movement shows no sign.
        QuantityText = (movement.Quantity > 0m ? "+" : string.Empty)
            + QuantityInput.WithUnit(movement.Quantity, movement.Unit);
        IsOutflow = movement.Quantity < 0m;
        // Null or empty parts are dropped before joining, so a movement with no cost and a blank
        // reason shows just date and author, with no doubled " · " separators.
        DetailsText = string.Join(" · ",
            new[] { Labels.DateTime(movement.CreatedAt), movement.CreatedByName,
                    movement.CostCents is not null ? "custo " + Money.Format(movement.CostCents.Value) : null,
                    string.IsNullOrWhiteSpace(movement.Reason) ? null : movement.Reason }
                .Where(p => !string.IsNullOrEmpty(p)));
    }

    public string KindText { get; }
    public string QuantityText { get; }
    public bool IsOutflow { get; }
    public string DetailsText { get; }

    /// Server codes kept in English (the HTTP contract); labels in Portuguese.
    public static string KindLabel(string kind) => kind switch
    {
        "ENTRY" => "Entrada",
        "CONSUMPTION" => "Consumo (pedido)",
        "REVERSAL" => "Estorno (cancelamento)",
        "LOSS" => "Perda",
        "ADJUSTMENT" => "Ajuste de contagem",
        "" or null => "—",
        _ => kind
    };
}
