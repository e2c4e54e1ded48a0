using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;

namespace Solretor.Desktop.Controls;

/// A vertical stack that draws a hairline between its visible members —
/// nothing about it knows what it lists. Spacing was the wrong tool: it gapped
/// every line equally, where the ledger wants rows separated. The last
/// visible member carries no divider.
public class FieldList : StackPanel
{
    protected override Size MeasureOverride(Size availableSize)
    {
        // Measuring the base first leaves the children's layout untouched; the pass only restyles
        // rows, so a row whose visibility changes is re-placed on the next measure.
        var result = base.MeasureOverride(availableSize);
        var visible = Children.Where(child => child.IsVisible).ToList();

        // Only visible members count, so a hidden last child never leaves the visible one above it
        // without a divider marked off.
        for (var i = 0; i < visible.Count; i++)
            RowOf(visible[i])?.PlaceInList(i < visible.Count - 1);
        return result;
    }

    /// The row inside `child`: the child itself, or the row an item container
    /// holds it in, which an ItemsControl gives it.
    private static FieldRow? RowOf(Control child) =>
        child as FieldRow ?? (child as ContentPresenter)?.Child as FieldRow;
}
