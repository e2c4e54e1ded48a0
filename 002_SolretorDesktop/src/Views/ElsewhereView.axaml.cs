/*
 * Avalonia user control code-behind whose constructor only loads the layout declared in its XAML.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Solretor.Desktop.Controls;
using Solretor.Desktop.ViewModels;

namespace Solretor.Desktop.Views;

public partial class ElsewhereView : UserControl
{
    public ElsewhereView()
    {
        // Builds the XAML-declared child controls.
        InitializeComponent();
    }
}
