/*
 * Avalonia user control whose constructor only loads its markup-defined layout.
 */
using Avalonia.Controls;

namespace Solretor.Desktop.Views.Management;

public partial class FiscalView : UserControl
{
    public FiscalView()
    {
        InitializeComponent();
    }
}
