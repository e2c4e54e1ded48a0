/*
 * Avalonia user control whose constructor only loads its XAML-declared layout.
 */
using Avalonia.Controls;
using Avalonia.Input;

namespace Solretor.Desktop.Views;

public partial class DiagnosticsView : UserControl
{
    public DiagnosticsView()
    {
        // Builds the child controls declared in the matching XAML markup.
        InitializeComponent();
    }
}
