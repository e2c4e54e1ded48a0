using Avalonia.Controls;

namespace Solretor.Desktop.Views.Management;

/// <summary>Code-behind do editor de salão — sem lógica.</summary>
public partial class FloorPlanView : UserControl
{
    public FloorPlanView()
    {
        // Loads the XAML markup; all behavior comes through bindings to FloorPlanViewModel.
        InitializeComponent();
    }
}
