using Avalonia.Controls;
using Avalonia.Interactivity;
using Solretor.Desktop.ViewModels.Management;

namespace Solretor.Desktop.Views.Management;

public partial class MenuEditorView : UserControl
{    public MenuEditorView()
    {
        // Loads the compiled XAML layout; named controls exist only after this call.
        InitializeComponent();
    }
}
