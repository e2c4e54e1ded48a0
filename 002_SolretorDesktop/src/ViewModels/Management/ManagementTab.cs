/*
 * One selectable tab of the management screen, whose Select command passes the tab itself to the
 * callback given at construction.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Solretor.Desktop.ViewModels.Management;

/// <summary>Aba da tela de Gestão.</summary>
public sealed partial class ManagementTab : ObservableObject
{
    Action<ManagementTab>? select;

    public ManagementTab(string key, string title, Action<ManagementTab>? select = null)
    {
        this.select = select;
        Key = key;
        Title = title;
    }

    public string Key { get; }
    public string Title { get; }

    [ObservableProperty] public partial bool IsSelected { get; set; }

    [RelayCommand]
    private void Select()
    {
        // With no callback the command does nothing, and IsSelected is never set here, so its
        // owner must set it.
        select?.Invoke(this);
    }
}
