/*
 * Code-behind for a session list that runs the view model's open-selected command on a double tap.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Solretor.Desktop.ViewModels;

namespace Solretor.Desktop.Views;

public partial class SessionListView : UserControl
{
    public SessionListView()
    {
        InitializeComponent();
    }

    private void OnSessionDoubleTapped(object? sender, TappedEventArgs e)
    {
        // Ignores the tap unless DataContext is a SessionListViewModel whose command currently
        // allows execution.
        if (DataContext is SessionListViewModel vm && vm.OpenSelectedCommand.CanExecute(null))
        {
            vm.OpenSelectedCommand.Execute(null);
        }
    }
}
