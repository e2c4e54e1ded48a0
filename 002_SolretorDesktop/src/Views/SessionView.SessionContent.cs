/*
 * Builds, in code, the visual row for one session entry and returns its outer Border as an object.
 * Inside, a DockPanel holds a remove button, a move button and a number, all docked right, and a
 * stack holding a heading and details that fills the rest. Every shown value and command comes
 * from a binding by property name against whatever data context the row inherits; nothing here
 * sets that context.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace Solretor.Desktop.Views;

public partial class SessionView : UserControl {
    private partial class SessionViewBuilders {
        public static object BuildSessionContent(System.IServiceProvider serviceProvider) {
            var row = new Border();
            row.Classes.Add("row");
            var dock = new DockPanel();
            row.Child = dock;

            // Docked-right children stack leftward in the order they are added. So this button
            // sits at the far right edge, with the move button and then the number to its left.
            var removeButton = new Button();
            dock.Children.Add(removeButton);
            DockPanel.SetDock(removeButton, Dock.Right);
            removeButton.Classes.Add("ghost");
            removeButton.Content = "✕";
            removeButton.Bind(Button.CommandProperty, new Binding("RemoveCommand"));
            removeButton.Margin = new Thickness(4.0, 0.0, 0.0, 0.0);
            removeButton.Bind(AutomationProperties.NameProperty, new Binding("RemoveAutomationName"));

            var moveButton = new Button();
            dock.Children.Add(moveButton);
            DockPanel.SetDock(moveButton, Dock.Right);
            moveButton.Classes.Add("ghost");
            moveButton.Content = "Mover";
            moveButton.Bind(Button.CommandProperty, new Binding("MoveCommand"));
            // When CanMove is false the button is hidden and, in Avalonia, takes no layout space,
            // so the number shifts right against the remove button.
            moveButton.Bind(Visual.IsVisibleProperty, new Binding("CanMove"));
            moveButton.Margin = new Thickness(4.0, 0.0, 0.0, 0.0);
            moveButton.Bind(AutomationProperties.NameProperty, new Binding("MoveAutomationName"));

            var numberText = new TextBlock();
            dock.Children.Add(numberText);
            DockPanel.SetDock(numberText, Dock.Right);
            numberText.Classes.Add("num");
            numberText.Bind(TextBlock.TextProperty, new Binding("Number"));
            numberText.VerticalAlignment = VerticalAlignment.Center;

            // Added last and not docked, so with the DockPanel's default last-child fill it takes
            // all remaining width.
            var content = new StackPanel();
            dock.Children.Add(content);
            content.Bind(AutomationProperties.NameProperty, new Binding("AutomationName"));

            var heading = new TextBlock();
            content.Children.Add(heading);
            heading.TextWrapping = TextWrapping.Wrap;
            var prefixRun = new Run();
            prefixRun.Bind(Run.TextProperty, new Binding("Prefix"));
            prefixRun.FontWeight = FontWeight.Bold;
            heading.Inlines.Add(prefixRun);
            // A literal space keeps the bold prefix and the title apart inside one wrapping line.
            heading.Inlines.Add(" ");
            var titleRun = new Run();
            titleRun.Bind(Run.TextProperty, new Binding("Title"));
            titleRun.FontWeight = FontWeight.SemiBold;
            heading.Inlines.Add(titleRun);

            var details = new TextBlock();
            content.Children.Add(details);
            details.Classes.Add("muted");
            details.Bind(TextBlock.TextProperty, new Binding("Details"));
            // Hiding the details when HasDetails is false removes the empty muted line from the
            // row's height.
            details.Bind(Visual.IsVisibleProperty, new Binding("HasDetails"));
            details.TextWrapping = TextWrapping.Wrap;

            return row;
        }
    }
}
