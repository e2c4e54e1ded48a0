/*
 * Builds one list row in code, taking its text, visibility, command and style classes from
 * bindings against the row's inherited data context. The constructor loads the view's XAML, and
 * BuildRow wraps a DockPanel in a styled Border. A DockPanel places right-docked children from the
 * edge inward in the order they are added, so the move button sits outermost, then the status
 * chip, then the total, while the details fill the rest.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace Solretor.Desktop.Views;

public partial class SessionView : UserControl
{
    public SessionView()
    {
        AvaloniaXamlLoader.Load(this);
    }

    private Control BuildRow()
    {
        var row = new Border();
        row.Classes.Add("row");

        var dock = new DockPanel();
        dock.Bind(AutomationProperties.NameProperty, new Binding("AccessibleName"));
        row.Child = dock;

        var moveButton = new Button
        {
            Content = "Mover",
            Margin = new Thickness(4, 0, 0, 0)
        };
        DockPanel.SetDock(moveButton, Dock.Right);
        moveButton.Classes.Add("ghost");
        moveButton.Bind(Button.CommandProperty, new Binding("MoveCommand"));
        moveButton.Bind(Visual.IsVisibleProperty, new Binding("CanMove"));
        moveButton.Bind(AutomationProperties.NameProperty, new Binding("MoveAccessibleName"));
        dock.Children.Add(moveButton);

        var chip = new Border
        {
            Margin = new Thickness(6, 0, 0, 0)
        };
        DockPanel.SetDock(chip, Dock.Right);
        chip.Classes.Add("chip");
        // Each class is on while its bound value is true, so more than one can apply if several
        // status flags are true at once.
        chip.BindClass("submitted", new Binding("IsSubmitted"), null);
        chip.BindClass("preparing", new Binding("IsPreparing"), null);
        chip.BindClass("ready", new Binding("IsReady"), null);
        chip.BindClass("cancelled", new Binding("IsCancelled"), null);
        var statusText = new TextBlock();
        statusText.Bind(TextBlock.TextProperty, new Binding("StatusText"));
        chip.Child = statusText;
        dock.Children.Add(chip);

        var amountText = new TextBlock
        {
            FontWeight = FontWeight.Normal,
            VerticalAlignment = VerticalAlignment.Center
        };
        DockPanel.SetDock(amountText, Dock.Right);
        amountText.Classes.Add("num");
        amountText.Bind(TextBlock.TextProperty, new Binding("TotalText"));
        dock.Children.Add(amountText);

        var details = new StackPanel();

        var titleText = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap
        };
        // If no resource with this key is found, Foreground stays unset and the inherited colour
        // is used.
        if (this.TryFindResource("TextSecondary", out var secondaryBrush))
        {
            titleText.Foreground = secondaryBrush as IBrush;
        }
        // Inlines can be null on a new TextBlock, so a collection is created before the runs are
        // added.
        titleText.Inlines ??= new InlineCollection();
        var quantityRun = new Run
        {
            FontWeight = FontWeight.Bold
        };
        quantityRun.Bind(Run.TextProperty, new Binding("QuantityText"));
        titleText.Inlines.Add(quantityRun);
        // The space keeps the two runs apart, so "2" and "Soup" show as "2 Soup".
        titleText.Inlines.Add(" ");
        var nameRun = new Run();
        nameRun.Bind(Run.TextProperty, new Binding("Name"));
        titleText.Inlines.Add(nameRun);
        details.Children.Add(titleText);

        var notesText = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap
        };
        notesText.Classes.Add("muted");
        notesText.Bind(TextBlock.TextProperty, new Binding("Notes"));
        details.Children.Add(notesText);

        // This has no dock set and is added last, so it takes the width left after the three
        // right-docked items.
        dock.Children.Add(details);

        return row;
    }
}
