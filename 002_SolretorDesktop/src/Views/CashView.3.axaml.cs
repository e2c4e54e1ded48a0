using Avalonia.Controls;

namespace Solretor.Desktop.Views;

public partial class CashView : UserControl
{
}
