using System;
using Avalonia.Controls;
using Solretor.Desktop.ViewModels.Management;

namespace Solretor.Desktop.Views.Management;

/// <summary>Code-behind do editor de salão — só atualiza a lista de ambientes da mesa.</summary>
public partial class FloorPlanView : UserControl
{
    public FloorPlanView()
    {
        // Loads the XAML markup; all behavior comes through bindings to FloorPlanViewModel.
        InitializeComponent();
    }

    // An area saved in the column beside reaches the table's area list when the list is opened.
    private async void OnTableAreasOpened(object? sender, EventArgs e)
    {
        if (DataContext is FloorPlanViewModel { Tables: { IsBusy: false } tables } plan
            && tables.Areas.Count != plan.Areas.Items.Count)
        {
            await tables.LoadAsync();
        }
    }
}
