using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;

namespace Solretor.Desktop.Controls;

/// <summary>
/// A grid that picks its own column count from the width it is offered, then packs its children
/// evenly — so an Operations bucket with three items becomes three columns that each use a third
/// of the space, instead of three full-width rows.
///
/// It never grows a row taller than the fullest one on screen: the row's height is the tallest of
/// its own children, not the layout's. Buttons stay comparable while the pane shrinks.
/// </summary>
public class AdaptiveGrid : Panel
{
    public static readonly StyledProperty<double> MinItemWidthProperty =
        AvaloniaProperty.Register<AdaptiveGrid, double>(nameof(MinItemWidth), 220d);

    public static readonly StyledProperty<int> MaxColumnsProperty =
        AvaloniaProperty.Register<AdaptiveGrid, int>(nameof(MaxColumns), 4);

    public static readonly StyledProperty<double> SpacingProperty =
        AvaloniaProperty.Register<AdaptiveGrid, double>(nameof(Spacing), 12d);

    static AdaptiveGrid()
    {
        // Changing any of these re-runs measure, and arrange follows, so the column count is
        // recomputed.
        AffectsMeasure<AdaptiveGrid>(MinItemWidthProperty, MaxColumnsProperty, SpacingProperty);
    }

    public double MinItemWidth
    {
        get => GetValue(MinItemWidthProperty);
        set => SetValue(MinItemWidthProperty, value);
    }

    public int MaxColumns
    {
        get => GetValue(MaxColumnsProperty);
        set => SetValue(MaxColumnsProperty, value);
    }

    public double Spacing
    {
        get => GetValue(SpacingProperty);
        set => SetValue(SpacingProperty, value);
    }

    /// <summary>How many columns a given width supports.</summary>
    public int ColumnsFor(double width)
    {
        var items = VisibleChildren().Count;
        if (items == 0) return 1;
        // Never more columns than items, and at least one even if MaxColumns is zero or negative.
        var cap = Math.Max(1, Math.Min(MaxColumns, items));
        // Under unconstrained width the grid takes the cap outright.
        if (double.IsInfinity(width)) return cap;

        // Counts that divide the items evenly are preferred; the cap itself is accepted even when
        // uneven. Example: five items, cap 4, 900 wide with MinItemWidth 220 and Spacing 12: 4
        // columns need 916, 3 need 684 but leave a ragged row, 2 need 452 and leave one too, so
        // the result is 1 column.
        for (var columns = cap; columns > 1; columns--)
        {
            var even = items % columns == 0;
            var fits = columns * MinItemWidth + (columns - 1) * Spacing <= width;
            if (fits && (even || columns == cap)) return columns;
        }
        return 1;
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        var children = VisibleChildren();
        if (children.Count == 0) return default;

        var columns = ColumnsFor(availableSize.Width);
        // With infinite width each slot falls back to MinItemWidth; otherwise spacing is taken out
        // first and the rest is split evenly.
        var slot = double.IsInfinity(availableSize.Width)
            ? MinItemWidth
            : Math.Max(0d, (availableSize.Width - (columns - 1) * Spacing) / columns);

        var total = 0d;
        for (var row = 0; row * columns < children.Count; row++)
        {
            var rowChildren = children.Skip(row * columns).Take(columns).ToList();
            var height = 0d;
            foreach (var child in rowChildren)
            {
                // Children are measured at slot width with unbounded height so each reports its
                // natural height.
                child.Measure(new Size(slot, double.PositiveInfinity));
                height = Math.Max(height, child.DesiredSize.Height);
            }
            // Spacing is added only between rows, not above the first.
            total += height + (row > 0 ? Spacing : 0d);
        }

        // Under constrained width the grid claims the full width offered, so arrange receives it
        // and slots fill it.
        return new Size(double.IsInfinity(availableSize.Width)
            ? columns * slot + (columns - 1) * Spacing
            : availableSize.Width, total);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var children = VisibleChildren();
        var columns = ColumnsFor(finalSize.Width);
        // Arrange recomputes columns from the final width, which can differ from the measured one.
        var slot = Math.Max(0d, (finalSize.Width - (columns - 1) * Spacing) / columns);

        var y = 0d;
        for (var row = 0; row * columns < children.Count; row++)
        {
            var rowChildren = children.Skip(row * columns).Take(columns).ToList();
            // Each row takes the height of its own tallest child, which matches what measure
            // summed.
            var height = rowChildren.Max(c => c.DesiredSize.Height);
            for (var i = 0; i < rowChildren.Count; i++)
                rowChildren[i].Arrange(new Rect(i * (slot + Spacing), y, slot, height));
            y += height + Spacing;
        }
        return finalSize;
    }

    private List<Control> VisibleChildren() => Children.Where(c => c.IsVisible).ToList();
}
