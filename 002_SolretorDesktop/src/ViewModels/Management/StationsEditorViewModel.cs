/*
 * Edits production stations. LoadAsync fetches the station list into Items. The save command
 * builds a request from the Code, Name, DisplayOrderInput and Active fields, creates the station
 * through the API client and, on success, clears the text fields and refetches the list. Both
 * paths go through the base RunAsync, whose boolean result decides whether the follow-up steps
 * run.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Solretor.Contracts;
using Solretor.Desktop.Services;

namespace Solretor.Desktop.ViewModels.Management;

public sealed partial class StationsEditorViewModel : ViewModelBase, IPageViewModel
{
    private readonly ApiClient _api;

    public StationsEditorViewModel(ApiClient api)
    {
        _api = api;
        Code = string.Empty;
        Name = string.Empty;
        Active = true;
    }

    public ObservableCollection<ProductionStationResponse> Items { get; } = new();

    public string Title => "Estações";

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    private string _code;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    private string _name;

    [ObservableProperty]
    private decimal? _displayOrderInput;

    [ObservableProperty]
    private bool _active;

    public Task LoadAsync() => RunAsync(async () => Reload(await _api.GetStationsAsync()));

    /// <summary>
    /// Code and Name must both contain non-whitespace text. Their change notifications re-evaluate
    /// this check, so clearing them after a save disables the command again.
    /// </summary>
    private bool CanSave() => !string.IsNullOrWhiteSpace(Code) && !string.IsNullOrWhiteSpace(Name);

    [RelayCommand(CanExecute = nameof(CanSave))]
    private async Task SaveAsync()
    {
        // The decimal input is cast to int, which truncates toward zero, so 3.9 becomes 3. An
        // empty input sends null.
        var request = new ProductionStationRequest(
            Code.Trim(),
            Name.Trim(),
            DisplayOrderInput is { } order ? (int)order : null,
            Active);

        ProductionStationResponse? saved = null;
        // saved is captured inside the lambda so that the message can show the Code the server
        // returned.
        if (await RunAsync(async () => saved = await _api.CreateStationAsync(request), highlight: true) && saved is not null)
        {
            InfoMessage = $"Estação {saved.Code} criada.";
            Code = string.Empty;
            Name = string.Empty;
            DisplayOrderInput = null;
            // Active is not reset, so consecutive entries keep the last chosen status.
            await RunAsync(async () => Reload(await _api.GetStationsAsync()));
        }
    }

    private void Reload(System.Collections.Generic.IReadOnlyList<ProductionStationResponse> stations)
    {
        Items.Clear();
        foreach (var station in stations.OrderBy(s => s.DisplayOrder).ThenBy(s => s.Code))
        {
            Items.Add(station);
        }
    }
}
