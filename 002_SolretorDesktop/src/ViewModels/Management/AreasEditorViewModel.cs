/*
 * Edits the establishment's areas and lets a floor be created on the spot. LoadAsync runs
 * ReloadAllAsync, which fills Floors with active floors and then rebuilds Items, whose rows take
 * their floor label from Floors. Selecting a row copies its area into the form fields and sets
 * EditingId. New clears the form, and SaveAsync then creates or updates depending on EditingId.
 * API calls go through RunAsync, and follow-up steps run only when it returns true.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Solretor.Contracts;
using Solretor.Desktop.Services;

namespace Solretor.Desktop.ViewModels.Management;

/// <summary>Edita as áreas do estabelecimento (REQ-SYS-002) e seus andares.</summary>
public sealed partial class AreasEditorViewModel : ViewModelBase, IPageViewModel
{
    private readonly ApiClient _api;

    /// <remarks>Somente andares ativos, em ordem de exibição e nome.</remarks>
    public ObservableCollection<FloorOption> Floors { get; } = new();
    public ObservableCollection<AreaRow> Items { get; } = new();

    public AreasEditorViewModel(ApiClient api)
    {
        _api = api;
        Name = string.Empty;
        NewFloorName = string.Empty;
        Active = true;
    }

    [ObservableProperty]
    public partial FloorOption? Floor { get; set; }

    /// <summary>Valor digitado para criar um andar novo na hora.</summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(AddFloorCommand))]
    public partial string NewFloorName { get; set; }

    /// <summary>Nome do andar de um ambiente, para o cabeçalho da linha.</summary>
    public string FloorName(Guid? floorId) =>
        Floors.FirstOrDefault(f => f.Id == floorId)?.Name ?? "—";

    private bool CanAddFloor() => !string.IsNullOrWhiteSpace(NewFloorName);

    [RelayCommand(CanExecute = nameof(CanAddFloor))]
    private async Task AddFloorAsync()
    {
        // The lambda assigns this variable, so the follow-up needs both a true result from
        // RunAsync and a non-null response.
        FloorLevelResponse? created = null;
        var ok = await RunAsync(async () =>
        {
            created = await _api.CreateFloorLevelAsync(
                new FloorLevelRequest(NewFloorName.Trim(), null, null));
        });
        if (ok && created is not null)
        {
            InfoMessage = $"Andar \"{created.Name}\" criado. Escolha-o nos ambientes que ficam nele.";
            NewFloorName = string.Empty;
            // Reloads floors as well as areas, so the new floor shows up in Floors and in the row
            // headers.
            await RunAsync(ReloadAllAsync, clearMessages: false);
        }
    }

    private async Task ReloadAllAsync()
    {
        var floors = await _api.GetFloorLevelsAsync();
        // Floors is rebuilt before the areas because Reload labels each row through FloorName. An
        // area whose floor is inactive or missing gets "—".
        Floors.Clear();
        foreach (var f in floors.Where(f => f.Active).OrderBy(f => f.DisplayOrder).ThenBy(f => f.Name))
        {
            Floors.Add(new FloorOption(f.Id, f.Name));
        }

        var areas = await _api.GetAreasAsync();
        Reload(areas);
    }

    public string Title => "Ambientes";

    [ObservableProperty]
    private AreaRow? _selectedItem;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(FormTitle))]
    private Guid? _editingId;

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    public partial string Name { get; set; }

    [ObservableProperty]
    private decimal? _displayOrderInput;

    [ObservableProperty]
    private bool _active;

    public string FormTitle => EditingId is null ? "Novo ambiente" : "Editar ambiente";

    public Task LoadAsync() => RunAsync(ReloadAllAsync, clearMessages: false);

    [RelayCommand]
    private void New()
    {
        SelectedItem = null;
        EditingId = null;
        Name = string.Empty;
        DisplayOrderInput = null;
        Active = true;
        // Padrão = o primeiro andar da lista: em estabelecimento de um
        // andar só nem escolha é preciso fazer ao cadastrar.
        Floor = Floors.FirstOrDefault();
    }

    /// <summary>
    /// The Save button is enabled only while Name has visible text, and it is re-checked on each
    /// Name change.
    /// </summary>
    private bool CanSave() => !string.IsNullOrWhiteSpace(Name);

    [RelayCommand(CanExecute = nameof(CanSave))]
    private async Task SaveAsync()
    {
        var name = Name.Trim();
        // The explicit decimal-to-int cast truncates toward zero, so 2.7 becomes 2. A blank field
        // sends a null order.
        int? displayOrder = DisplayOrderInput is { } v ? (int?)v : null;
        bool active = Active;
        var request = new AreaRequest(name, displayOrder, active, Floor?.Id);
        AreaResponse? saved = null;
        var ok = await RunAsync(async () =>
        {
            // If EditingId is set, the area with that id is updated. If it is null, a new area is
            // created.
            saved = EditingId is { } id
                ? await _api.UpdateAreaAsync(id, request)
                : await _api.CreateAreaAsync(request);
        });
        if (ok && saved is not null)
        {
            InfoMessage = $"Ambiente \"{saved.Name}\" salvo.";
            // Only the areas are reloaded here, because saving an area does not change the floor
            // list.
            await RunAsync(async () => Reload(await _api.GetAreasAsync()), clearMessages: false);
            // Reselecting the saved row runs OnSelectedItemChanged, which sets EditingId. A second
            // save therefore updates this area instead of creating another one.
            SelectedItem = Items.FirstOrDefault(a => a.Area.Id == saved.Id);
        }
    }

    private void Reload(System.Collections.Generic.IReadOnlyList<AreaResponse> areas)
    {
        Items.Clear();
        foreach (var a in areas.OrderBy(a => a.DisplayOrder).ThenBy(a => a.Name))
        {
            Items.Add(new AreaRow(a, FloorName(a.FloorLevelId)));
        }

        // A floor that is already chosen is kept. Otherwise the first floor becomes the default,
        // and it stays null if there are no floors.
        Floor ??= Floors.FirstOrDefault();
    }

    partial void OnSelectedItemChanged(AreaRow? value)
    {
        // A null selection, as set by New, leaves the form alone so the fields New just reset are
        // not overwritten.
        if (value is null)
        {
            return;
        }

        EditingId = value.Area.Id;
        Name = value.Area.Name;
        DisplayOrderInput = value.Area.DisplayOrder;
        Active = value.Area.Active;
        // Ambiente existente volta para o andar que já tinha — sem isso,
        // editar e salvar (sem mexer no campo) o levaria de volta ao 1º.
        Floor = Floors.FirstOrDefault(f => f.Id == value.Area.FloorLevelId) ?? Floors.FirstOrDefault();
    }
}

/// <summary>
/// FloorName is resolved once, when the row is built, so it goes stale if Floors changes and Items
/// is not rebuilt.
/// </summary>
public sealed record AreaRow(AreaResponse Area, string FloorName)
{
    public string Name => Area.Name;
    public bool Active => Area.Active;
    public int DisplayOrder => Area.DisplayOrder;
}
