/*
 * An Avalonia user control whose constructor loads its layout from markup.
 */
using Avalonia.Controls;
using Avalonia.Input;

namespace Solretor.Desktop.Controls;

public partial class CouvertPanel : UserControl
{
    public CouvertPanel()
    {
        InitializeComponent();
    }
}
