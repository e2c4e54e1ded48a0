/*
 * Avalonia user control whose layout and content come from its XAML markup.
 */
using Avalonia.Controls;

namespace Solretor.Desktop.Views.Management;

public partial class StockView : UserControl
{
    /// <summary>
    /// InitializeComponent loads that markup; without it the control stays empty.
    /// </summary>
    public StockView() => InitializeComponent();
}
