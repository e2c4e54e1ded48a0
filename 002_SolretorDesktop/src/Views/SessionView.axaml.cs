using Avalonia.Controls;

namespace Solretor.Desktop.Views;

public partial class SessionView : UserControl
{
}
