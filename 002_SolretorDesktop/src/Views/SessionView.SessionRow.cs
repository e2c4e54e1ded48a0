/*
 * Builds the visual row for one session item in code: a thin status bar docked left, then a bold
 * title over a muted, wrapping line of kind, status text and detail separated by middots. Every
 * value is bound to a property name, so the row shows data only once its DataContext holds an
 * object exposing those names. The constructor only loads the view's XAML.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using Solretor.Desktop.ViewModels;
using Solretor.Desktop.Services;

namespace Solretor.Desktop.Views;

public partial class SessionView : UserControl
{
    public SessionView()
    {
        global::Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);

    }

    private static Control BuildSessionRow()
    {
        var row = new DockPanel { Margin = new Thickness(0, 4, 0, 4) };
        // The screen-reader name is bound on its own, from AutomationName, rather than taken from
        // the visible text.
        row.Bind(AutomationProperties.NameProperty, new Binding("AutomationName"));

        var status = new Border
        {
            Width = 3,
            CornerRadius = new CornerRadius(2),
            Margin = new Thickness(0, 0, 8, 0)
        };
        DockPanel.SetDock(status, Dock.Left);
        status.Classes.Add("statusFill");
        // The Border sets no Background, so its color must come from styles matching statusFill
        // plus whichever of these classes is on; if several flags are true, several classes apply
        // together.
        status.BindClass("free", new Binding("IsFree"), null);
        status.BindClass("awaiting", new Binding("IsAwaiting"), null);
        status.BindClass("occupied", new Binding("IsOccupied"), null);
        row.Children.Add(status);

        var details = new StackPanel();
        // Added last, the details panel fills the width left of the status bar.
        row.Children.Add(details);

        var title = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            FontSize = 12.5
        };
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        details.Children.Add(title);

        var meta = new TextBlock { TextWrapping = TextWrapping.Wrap };
        meta.Classes.Add("muted");

        var kind = new Run();
        kind.Bind(Run.TextProperty, new Binding("Kind"));
        meta.Inlines!.Add(kind);
        meta.Inlines.Add(" ");
        // Separators are fixed text, so they stay visible even when Kind, StatusText or Detail is
        // empty.
        meta.Inlines.Add(new Run { Text = "·" });
        meta.Inlines.Add(" ");

        var statusText = new Run();
        statusText.Bind(Run.TextProperty, new Binding("StatusText"));
        meta.Inlines.Add(statusText);
        meta.Inlines.Add(" ");
        meta.Inlines.Add(new Run { Text = "·" });
        meta.Inlines.Add(" ");

        var detail = new Run();
        detail.Bind(Run.TextProperty, new Binding("Detail"));
        meta.Inlines.Add(detail);

        details.Children.Add(meta);

        return row;
    }
}
