/*
 * Avalonia user control whose constructor only loads its markup-defined layout.
 */
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Media;

namespace Solretor.Desktop.Views.Management;

public partial class UnitOperationView : UserControl
{
    public UnitOperationView()
    {
        // Without this call the control shows nothing from its markup.
        InitializeComponent();
    }
}
