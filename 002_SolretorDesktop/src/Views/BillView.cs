/*
 * Builds, in code, the templates for one bill line row, an assignment toggle and a label/value
 * field row, with every binding resolved against whatever DataContext the host items control
 * assigns. A line row stacks a header, an optional note and a wrap of assignment toggles inside a
 * Border with the "row" class. The toggles show only while the enclosing UserControl's DataContext
 * reports IsAssigning. Field rows hand Label and Value to a FieldRow control.
 */
namespace Solretor.Desktop.Views
{
    using Avalonia;
    using Avalonia.Automation;
    using Avalonia.Controls;
    using Avalonia.Controls.Documents;
    using Avalonia.Controls.Primitives;
    using Avalonia.Controls.Templates;
    using Avalonia.Data;
    using Avalonia.Media;
    using Solretor.Desktop.Controls;
    using Solretor.Desktop.ViewModels;

    /// <summary>
    /// BillView.axaml
    /// </summary>
    public partial class BillView : UserControl
    {
        /// <summary>
        /// Called once per bill line, so each row gets its own control tree bound to that line's
        /// DataContext.
        /// </summary>
        private static Control BuildLineRow()
        {
            var total = new TextBlock();
            // Right-docked children added earlier sit farther right, so the total ends up
            // outermost and the unit price sits just left of it.
            DockPanel.SetDock(total, Dock.Right);
            total.Classes.Add("num");
            total.Bind(TextBlock.TextProperty, new Binding("Total"));

            var unitPrice = new TextBlock
            {
                FontWeight = FontWeight.Normal,
                Margin = new Thickness(0, 0, 10, 0),
            };
            DockPanel.SetDock(unitPrice, Dock.Right);
            unitPrice.Classes.Add("muted");
            unitPrice.Classes.Add("num");
            // The fixed "un." prefix and a space come before the bound UnitPrice run inside one
            // TextBlock.
            unitPrice.Inlines!.Add(new Run { Text = "un." });
            unitPrice.Inlines.Add(" ");
            var unitPriceRun = new Run();
            unitPriceRun.Bind(Run.TextProperty, new Binding("UnitPrice"));
            unitPrice.Inlines.Add(unitPriceRun);

            var description = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
            };
            var quantityRun = new Run();
            quantityRun.Bind(Run.TextProperty, new Binding("Quantity"));
            quantityRun.FontWeight = FontWeight.Bold;
            description.Inlines!.Add(quantityRun);
            description.Inlines.Add(" ");
            var descriptionRun = new Run();
            descriptionRun.Bind(Run.TextProperty, new Binding("Description"));
            description.Inlines.Add(descriptionRun);

            var header = new DockPanel();
            header.Children.Add(total);
            header.Children.Add(unitPrice);
            // Added last and not docked, the description takes the remaining width and wraps
            // within it.
            header.Children.Add(description);

            var note = new TextBlock();
            note.Classes.Add("muted");
            note.Bind(TextBlock.TextProperty, new Binding("Note"));
            note.Bind(Visual.IsVisibleProperty, new Binding("HasNote"));

            var assignments = new ItemsControl
            {
                Margin = new Thickness(0, 4, 0, 0),
                ItemsPanel = new FuncTemplate<Panel?>(BuildWrapPanel),
                ItemTemplate = new FuncDataTemplate<LineAssignmentViewModel>((_, _) => BuildAssignmentToggle()),
            };
            assignments.Bind(ItemsControl.ItemsSourceProperty, new Binding("Assignments"));
            // The ancestor lookup reads IsAssigning from the nearest UserControl's DataContext
            // rather than from the line item.
            assignments.Bind(Visual.IsVisibleProperty, new Binding("DataContext.IsAssigning")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(UserControl),
                },
            });

            var stack = new StackPanel();
            stack.Children.Add(header);
            stack.Children.Add(note);
            stack.Children.Add(assignments);

            var row = new Border
            {
                Child = stack,
            };
            row.Classes.Add("row");
            return row;
        }

        /// <summary>
        /// Returns a new WrapPanel on each call, so each items control gets its own panel.
        /// </summary>
        private static Panel BuildWrapPanel()
        {
            return new WrapPanel();
        }

        private static Control BuildAssignmentToggle()
        {
            var toggle = new ToggleButton();
            toggle.Classes.Add("assign");
            toggle.Bind(ContentControl.ContentProperty, new Binding("Name"));
            // ToggleButton.IsChecked binds two-way by default, so clicking the toggle writes back
            // to IsAssigned.
            toggle.Bind(ToggleButton.IsCheckedProperty, new Binding("IsAssigned"));
            // Gives screen readers AccessibleName instead of the visible Name content.
            toggle.Bind(AutomationProperties.NameProperty, new Binding("AccessibleName"));
            return toggle;
        }

        private static Control BuildFieldRow()
        {
            var field = new FieldRow();
            field.Bind(FieldRow.LabelProperty, new Binding("Label"));
            field.Bind(FieldRow.ValueProperty, new Binding("Value"));
            return field;
        }
    }
}
