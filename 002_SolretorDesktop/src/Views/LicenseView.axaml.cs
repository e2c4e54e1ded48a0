using Avalonia.Controls;
using Avalonia.Input;

namespace Solretor.Desktop.Views;

/// <summary>Tela de licença: situação, ativação pela internet ou por arquivo e detalhes.</summary>
public partial class LicenseView : UserControl
{
    /// <summary>
    /// Layout, bindings and the F5 shortcut are all declared in the XAML.
    /// </summary>
    public LicenseView()
    {
        InitializeComponent();
    }
}
