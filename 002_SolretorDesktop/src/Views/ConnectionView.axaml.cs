/*
 * Avalonia control code-behind that loads its markup, then focuses the server URL box once loaded.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace Solretor.Desktop.Views;

public partial class ConnectionView : UserControl
{
    public ConnectionView()
    {
        InitializeComponent();
    }

    protected override void OnLoaded(RoutedEventArgs e)
    {
        base.OnLoaded(e);
        // Done here rather than in the constructor, since focus needs the attached, loaded
        // control.
        ServerUrlBox.Focus();
    }
}
