/*
 * Code-behind for a cash screen that passes button clicks and list selection changes on to the
 * CashViewModel held in DataContext. Each handler does nothing unless DataContext is that view
 * model. A cashier can be loaded from the number typed in a text box or from the selected
 * register.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Solretor.Desktop.Localization;
using Avalonia.LogicalTree;
using Solretor.Contracts;
using Solretor.Desktop.Features.Cash;
using Solretor.Desktop.Helpers;

namespace Solretor.Desktop.Views;

public partial class CashView : UserControl
{
    public CashView()
    {
        InitializeComponent();
    }

    private async void LoadConference(object? sender, RoutedEventArgs e)
    {
        // The box is looked up by name, so the handler does nothing if no control called
        // CashNumberBox exists.
        var numberBox = this.FindControl<TextBox>("CashNumberBox");
        if (DataContext is CashViewModel vm && numberBox is not null)
        {
            await vm.LoadSelectedCashier(numberBox.Text);
        }
    }

    private async void CloseConference(object? sender, RoutedEventArgs e)
    {
        if (DataContext is CashViewModel vm)
        {
            await vm.CloseConference();
        }
    }

    private async void DeleteConference(object? sender, RoutedEventArgs e)
    {
        if (DataContext is CashViewModel vm)
        {
            await vm.DeleteConference();
        }
    }

    /// <summary>
    /// When the selection is cleared and SelectedRegister is null, nothing reloads.
    /// </summary>
    private async void RegistryEntryChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (DataContext is CashViewModel vm && vm.SelectedRegister is not null)
        {
            await vm.LoadSelectedCashier(vm.SelectedRegister.Number);
        }
    }

    private async void LoadMovements(object? sender, RoutedEventArgs e)
    {
        if (DataContext is CashViewModel vm)
        {
            await vm.LoadMovements();
        }
    }

    /// <summary>
    /// Unlike the other handlers, this one calls the view model synchronously.
    /// </summary>
    private void Back(object? sender, RoutedEventArgs e)
    {
        if (DataContext is CashViewModel vm)
        {
            vm.Back();
        }
    }
}
