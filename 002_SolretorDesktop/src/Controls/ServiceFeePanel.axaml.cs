/*
 * Avalonia user control whose constructor only loads its paired XAML layout.
 */
using Avalonia.Controls;

namespace Solretor.Desktop.Controls;

public partial class ServiceFeePanel : UserControl
{
    public ServiceFeePanel()
    {
        InitializeComponent();
    }
}
