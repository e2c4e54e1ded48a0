/*
 * Avalonia user control whose constructor builds its visual content by loading the associated
 * XAML.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Solretor.Desktop.Views.Management;

public class UnitOperationView : UserControl
{
    public UnitOperationView()
    {
        InitializeComponent();
    }

    private void InitializeComponent() => AvaloniaXamlLoader.Load(this);
}
