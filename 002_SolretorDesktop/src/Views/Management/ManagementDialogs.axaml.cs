/*
 * Avalonia user control for the management dialogs, whose constructor only loads its XAML through
 * InitializeComponent.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Interactivity;
using Solretor.Desktop.Services;
using Solretor.Desktop.ViewModels.Management;

namespace Solretor.Desktop.Views.Management;

public partial class ManagementDialogs : UserControl
{
    public ManagementDialogs()
    {
        InitializeComponent();
    }
}
