/*
 * Backs the sessions page, which shows the live service sessions plus a board of free and in-use
 * comandas. Every load, whether from LoadAsync, ResyncAsync, the refresh command or a matching
 * realtime event, goes through the RefreshCoalescer wrapping LoadCoreAsync. A typed or scanned
 * comanda number is looked up: one in use opens its bill, while a free one, for users allowed to
 * open comandas, sets PendingComanda and fills Places so the opening card shows.
 * OpenComandaCommand then opens it at the chosen place and navigates to the new session.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Solretor.Contracts;
using Solretor.Desktop.Services;

namespace Solretor.Desktop.ViewModels;

public sealed partial class SessionListViewModel : ViewModelBase, IPageViewModel, IRealtimeAware, IComandaScanTarget
{
    private readonly ApiClient _api;
    private readonly INavigator _navigator;
    /// <summary>
    /// Load paths call RequestAsync on this instead of calling LoadCoreAsync directly.
    /// </summary>
    private readonly RefreshCoalescer _refresh;

    public ObservableCollection<SessionRowViewModel> Sessions { get; } = [];
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(FindComandaCommand))]
    private string _comandaNumber = string.Empty;
    public ObservableCollection<FreeComandaViewModel> FreeComandas { get; } = [];
    public ObservableCollection<ComandaRowViewModel> InUseComandas { get; } = [];
    public ObservableCollection<ComandaPlaceOption> Places { get; } = [];
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasRange), nameof(FreeTitle), nameof(NoRangeText))]
    private ComandaBoardResponse? _board;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsPicking), nameof(OpenComandaText))]
    [NotifyCanExecuteChangedFor(nameof(OpenComandaCommand))]
    private int? _pendingComanda;
    [ObservableProperty] private ComandaPlaceOption? _selectedPlace;
    [ObservableProperty] private string _customerName = string.Empty;
    [ObservableProperty] private string _customerPhone = string.Empty;
    [ObservableProperty] private string _customerDocument = string.Empty;

    public SessionListViewModel(ApiClient api, INavigator navigator, UserContext? context = null)
    {
        _api = api;
        _navigator = navigator;
        _refresh = new RefreshCoalescer(LoadCoreAsync);
        // Without a context both flags are false, so free comandas get no pick action and a free
        // number found by lookup is reported as an error.
        CanOpenComanda = context?.Can("service.open") ?? false;
        CanManageUnit = context?.Can("unit.manage") ?? false;
    }

    public bool CanOpenComanda { get; }
    public bool CanManageUnit { get; }

    public string Title => "Atendimentos";

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(OpenSelectedCommand), nameof(OpenSelectedBillCommand))]
    private SessionRowViewModel? _selectedSession;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsEmpty))]
    private bool _isLoaded;

    public bool IsEmpty => IsLoaded && Sessions.Count == 0;

    public bool HasRange => Board is { First: not null, Last: not null };

    /// <summary>
    /// Example: with First 101, Last 150 and 12 free numbers, the title reads "Livres (12 de 50)".
    /// </summary>
    public string FreeTitle => Board is { First: { } first, Last: { } last }
        ? $"Livres ({FreeComandas.Count} de {last - first + 1})"
        : "Livres";

    public string NoRangeText => HasRange
        ? string.Empty
        : CanManageUnit
            ? "Informe a faixa de números das comandas da casa em Gestão › Operação para ver quais estão livres."
            : "A casa ainda não informou a faixa de números das comandas; peça ao gerente.";

    public bool HasInUseComandas => InUseComandas.Count > 0;

    public string OpenComandaText => PendingComanda is { } number ? $"Abrir comanda {number}" : "Abrir comanda";

    /// <summary>A free comanda was found and is waiting for its place: the opening card shows.</summary>
    public bool IsPicking => PendingComanda is not null;

    public Task LoadAsync() => _refresh.RequestAsync();
    public Task ResyncAsync() => _refresh.RequestAsync();

    public void OnRealtimeMessage(RealtimeMessage message)
    {
        // Ordinal prefix match on the event type; every other event type is ignored.
        if (message.EventType.StartsWith("service_session.", StringComparison.Ordinal)
            || message.EventType.StartsWith("order.", StringComparison.Ordinal)
            || message.EventType.StartsWith("bill.", StringComparison.Ordinal))
        {
            _ = _refresh.RequestAsync();
        }
    }

    [RelayCommand]
    private Task RefreshAsync() => _refresh.RequestAsync();

    /// <summary>
    /// Non-ASCII-digit characters are dropped before parsing, so "A-0042" gives 42. Empty input,
    /// "000" and digit strings too large for int all give null, which keeps FindComandaCommand
    /// disabled.
    /// </summary>
    private int? ParsedComanda =>
        int.TryParse(new string([.. ComandaNumber.Where(char.IsAsciiDigit)]), out var number) && number > 0 ? number : null;

    private bool CanFindComanda() => ParsedComanda is not null;

    [RelayCommand(CanExecute = nameof(CanFindComanda))]
    private Task FindComandaAsync() => RunAsync(async () =>
    {
        // Parsed again because the text can change between the CanExecute check and this run.
        if (ParsedComanda is not { } number) return;
        try
        {
            var comanda = await _api.GetComandaAsync(number);
            // The input is cleared only after a successful lookup, so a failed one keeps the typed
            // number.
            ComandaNumber = string.Empty;
            _navigator.OpenBill(comanda.ServiceSessionId);
        }
        catch (ApiException exception) when (exception.Code == "comanda_not_in_use")
        {
            if (CanOpenComanda)
            {
                await PickComandaAsync(number);
                InfoMessage = $"A comanda {number} está livre. Escolha onde abrir.";
            }
            else
            {
                ErrorMessage = $"A comanda {number} não está em uso.";
            }
        }
    });

    public Task OnComandaScannedAsync(int number)
    {
        // Formatting with the invariant culture yields plain ASCII digits that ParsedComanda reads
        // back unchanged.
        ComandaNumber = number.ToString(CultureInfo.InvariantCulture);
        return FindComandaCommand.ExecuteAsync(null);
    }

    private async Task PickComandaAsync(int number)
    {
        // Set first so the opening card shows before the table map arrives, and the guest fields
        // are cleared so a previous guest's data is not reused.
        PendingComanda = number;
        CustomerName = CustomerPhone = CustomerDocument = string.Empty;
        Places.Clear();
        // The entry with a null TableId stands for counter or entrance and becomes the default
        // selection below.
        Places.Add(new ComandaPlaceOption(null, "Balcão / entrada"));
        var tables = await _api.GetTableMapAsync();
        // Only active tables with status "FREE" are offered, ordered by area and then display
        // order; a blank label falls back to the table code.
        foreach (var table in tables.Where(t => t.Active && t.Status == "FREE").OrderBy(t => t.AreaName).ThenBy(t => t.DisplayOrder))
            Places.Add(new ComandaPlaceOption(table.Id, string.IsNullOrWhiteSpace(table.Label) ? table.Code : table.Label));
        SelectedPlace = Places[0];
    }

    private bool CanOpenPending() => CanOpenComanda && PendingComanda is not null;

    [RelayCommand(CanExecute = nameof(CanOpenPending))]
    private Task OpenComandaAsync() => RunAsync(async () =>
    {
        if (PendingComanda is not { } number) return;
        // A null TableId from the counter option is passed through as is.
        var comanda = await _api.OpenComandaAsync(new OpenComandaRequest(number, null, SelectedPlace?.TableId, null,
            GuestForm.Request(CustomerName, CustomerPhone, CustomerDocument)));
        // Reached only when the open call returns, so a failed open leaves the card and its inputs
        // in place.
        PendingComanda = null;
        ComandaNumber = string.Empty;
        _navigator.OpenSession(comanda.ServiceSessionId);
    });

    [RelayCommand]
    private void CancelComanda() => PendingComanda = null;

    private void ApplyBoard(ComandaBoardResponse board)
    {
        FreeComandas.Clear();
        // Each lambda captures its own loop number; without open permission the row gets no
        // action.
        foreach (var number in board.Free)
            FreeComandas.Add(new FreeComandaViewModel(number, CanOpenComanda ? () => RunAsync(() => PickComandaAsync(number)) : null));
        InUseComandas.Clear();
        foreach (var comanda in board.InUse)
            InUseComandas.Add(new ComandaRowViewModel(comanda, () => _navigator.OpenSession(comanda.ServiceSessionId)));
        Board = board;
        // These read the collections' counts, which the Board setter does not track, and that
        // setter notifies only when the new board differs from the old one.
        OnPropertyChanged(nameof(FreeTitle));
        OnPropertyChanged(nameof(HasInUseComandas));
    }

    /// <summary>
    /// Shared by both open commands, which SelectedSession re-evaluates whenever it changes.
    /// </summary>
    private bool CanOpenSelected() => SelectedSession is not null;

    [RelayCommand(CanExecute = nameof(CanOpenSelected))]
    private void OpenSelected()
    {
        if (SelectedSession is { } session) _navigator.OpenSession(session.Id);
    }

    [RelayCommand(CanExecute = nameof(CanOpenSelected))]
    private void OpenSelectedBill()
    {
        if (SelectedSession is { } session) _navigator.OpenBill(session.Id);
    }

    private async Task LoadCoreAsync()
    {
        await RunAsync(async () =>
        {
            var sessions = await _api.GetLiveSessionsAsync();
            // The selected id is saved before clearing, so the same session stays selected after a
            // reload when it is still live; otherwise the first row is chosen, or none when the
            // list is empty.
            var selected = SelectedSession?.Id;
            Sessions.Clear();
            foreach (var session in sessions.OrderBy(s => s.Code))
            {
                Sessions.Add(new SessionRowViewModel(session, id => _navigator.OpenSession(id)));
            }

            SelectedSession = Sessions.FirstOrDefault(s => s.Id == selected) ?? Sessions.FirstOrDefault();
            IsLoaded = true;
            // IsLoaded notifies IsEmpty only when its value changes, so later reloads raise
            // IsEmpty here.
            OnPropertyChanged(nameof(IsEmpty));
        }, showError: false);

        // The board is requested in a separate RunAsync call after the sessions, also with
        // showError false.
        await RunAsync(async () =>
        {
            var board = await _api.GetComandaBoardAsync();
            ApplyBoard(board);
        }, showError: false);
    }
}
