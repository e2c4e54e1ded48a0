/*
 * Avalonia user control whose constructor loads its markup-defined layout.
 */
using Avalonia.Controls;

namespace Solretor.Desktop.Views.Management;

public partial class ManagementView : UserControl
{
    public ManagementView()
    {
        InitializeComponent();
    }
}
