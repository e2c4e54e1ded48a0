using Avalonia.Controls;
using Avalonia.Interactivity;
using Solretor.Desktop.ViewModels.Management;

namespace Solretor.Desktop.Views.Management;

public partial class MenuEditorView : UserControl
{    public MenuEditorView()
    {
        // Builds the editor in code (MenuEditorView.Layout.cs); named controls exist only after this call.
        BuildLayout();
    }

    /// <summary>
    /// One product in the list: name and details on the left, price on the right, and the
    /// availability line only when the product cannot be sold.
    /// </summary>
    private static Control CreateProductRowItem()
    {
        var price = new TextBlock { [DockPanel.DockProperty] = Dock.Right, Classes = { "num" } };
        BindPath(price, TextBlock.TextProperty, "PriceText");
        var name = new TextBlock { FontWeight = Avalonia.Media.FontWeight.SemiBold, FontSize = 12.5, TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis };
        BindPath(name, TextBlock.TextProperty, "Name");
        var details = new TextBlock { Classes = { "muted" }, TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis };
        BindPath(details, TextBlock.TextProperty, "DetailsText");
        var availability = new TextBlock { Classes = { "warn" }, FontSize = 11.5 };
        BindPath(availability, TextBlock.TextProperty, "AvailabilityText");
        BindPath(availability, IsVisibleProperty, "IsUnavailable");
        return new DockPanel { Children = { price, new StackPanel { Children = { name, details, availability } } } };
    }
}
