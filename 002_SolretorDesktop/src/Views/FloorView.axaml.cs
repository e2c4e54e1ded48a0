/*
 * Avalonia user control whose constructor loads its markup-defined layout from the paired XAML
 * file.
 */
using Avalonia.Controls;

namespace Solretor.Desktop.Views;

public partial class FloorView : UserControl
{
    public FloorView()
    {
        this.InitializeComponent();
    }
}
