/*
 * Builds the setup screen from its markup and, once it is shown, puts keyboard focus on the code
 * box.
 */
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;

namespace Solretor.Desktop.Views;

public partial class SetupView : UserControl
{
    public SetupView()
    {
        InitializeComponent();
    }

    protected override void OnLoaded(Avalonia.Interactivity.RoutedEventArgs e)
    {
        base.OnLoaded(e);
        // Focus is set here, not in the constructor, because the box must be attached to take
        // focus.
        SetupCodeBox.Focus();
    }
}
