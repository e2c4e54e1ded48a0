/*
 * Creates the cash view control, which gets its layout from its Avalonia markup.
 */
using Avalonia.Controls;

namespace Solretor.Desktop.Views;

public partial class CashView : UserControl
{
    public CashView() => InitializeComponent();
}
