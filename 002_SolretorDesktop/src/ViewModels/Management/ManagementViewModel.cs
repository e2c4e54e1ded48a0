using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using Solretor.Contracts;

namespace Solretor.Desktop.ViewModels.Management;

/// <summary>
/// Escolha de seção da tela de Gestão: cada página cabe em uma aba (visão do dia,
/// cardápio, pessoas, estoque, planta, operação, fiscal). A aba atual recebe o
/// carregamento, as mensagens de tempo real e a ressincronização. Cada página é
/// criada na primeira escolha e reaproveitada depois.
/// </summary>
public sealed partial class ManagementViewModel : ViewModelBase, IPageViewModel, IRealtimeAware
{
    private readonly Func<string, ViewModelBase> _create;
    readonly Dictionary<string, ViewModelBase> _pages = new();
    /// <summary>
    /// It stays false while the constructor picks the first tab, so that page is created but not
    /// loaded until the host calls LoadAsync.
    /// </summary>
    readonly bool _ready;

    [ObservableProperty]
    public partial ManagementTab? SelectedTab { get; set; }

    [ObservableProperty]
    public partial ViewModelBase? CurrentTab { get; set; }

    public ManagementViewModel(UserContext context, Func<string, ViewModelBase> create)
    {
        _create = create;
        // The callback sets SelectedTab, so a click goes through OnSelectedTabChanged like any
        // other selection.
        Tabs = AvailableTabs(context, tab => SelectedTab = tab);
        SelectedTab = Tabs.FirstOrDefault();
        _ready = true;
    }

    public string Title => "Gestão";

    public IReadOnlyList<ManagementTab> Tabs { get; }

    /// <summary>
    /// Toda seção desta sessão, conforme as permissões dela. A planta aparece com
    /// qualquer permissão de ambientes, mesas ou estações.
    /// </summary>
    public static IReadOnlyList<ManagementTab> AvailableTabs(UserContext context, Action<ManagementTab>? select = null)
    {
        // The order of these checks is the order of the tabs, and the first one is opened at
        // start.
        var tabs = new List<ManagementTab>();
        if (context.Can("report.read"))
        {
            tabs.Add(new("day", "Visão do dia", select));
        }

        if (context.Can("menu.manage"))
        {
            tabs.Add(new("menu", "Cardápio", select));
        }

        if (context.Can("user.manage"))
        {
            tabs.Add(new("people", "Pessoas", select));
        }

        if (context.Can("stock.read"))
        {
            tabs.Add(new("stock", "Estoque", select));
        }

        if (context.CanAny("area.manage", "table.manage", "station.manage"))
        {
            tabs.Add(new("floorplan", "Planta e mesas", select));
        }

        if (context.Can("unit.manage"))
        {
            tabs.Add(new("operation", "Operação", select));
        }

        if (context.Can("fiscal.manage"))
        {
            tabs.Add(new("fiscal", "Fiscal", select));
        }

        return tabs;
    }

    /// <summary>
    /// An unknown key, or one the permissions hid, leaves the selection as it is.
    /// </summary>
    public void Select(string key)
    {
        var tab = Tabs.FirstOrDefault(t => t.Key == key);
        if (tab is not null)
        {
            SelectedTab = tab;
        }
    }

    /// <summary>
    /// Only the current page is loaded, updated or resynced; pages opened earlier receive nothing
    /// while hidden.
    /// </summary>
    public Task LoadAsync()
        => (CurrentTab as IPageViewModel)?.LoadAsync() ?? Task.CompletedTask;

    public void OnRealtimeMessage(RealtimeMessage message)
        => (CurrentTab as IRealtimeAware)?.OnRealtimeMessage(message);

    public Task ResyncAsync()
        => (CurrentTab as IRealtimeAware)?.ResyncAsync() ?? Task.CompletedTask;

    partial void OnSelectedTabChanged(ManagementTab? value)
    {
        foreach (var tab in Tabs)
        {
            // Exactly one tab is marked, or none when the value is null.
            tab.IsSelected = tab == value;
        }

        if (value is null)
        {
            CurrentTab = null;
            return;
        }

        // Each key creates its page once; later selections reuse it and keep its state.
        if (!_pages.TryGetValue(value.Key, out var page))
        {
            page = _create(value.Key);
            _pages[value.Key] = page;
        }

        CurrentTab = page;
        if (_ready && page is IPageViewModel pv)
        {
            // Not awaited, so a failure of this load is not observed here.
            _ = pv.LoadAsync();
        }
    }
}
