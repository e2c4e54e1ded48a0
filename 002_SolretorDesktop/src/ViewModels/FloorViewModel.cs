using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Solretor.Contracts;
using Solretor.Desktop.Services;

namespace Solretor.Desktop.ViewModels;

/// <summary>
/// The tablet's home: the venue's table floor, grouped by area (Salão / Varanda / ...), with a
/// header summary, a status tally and one tile per table showing its live status and time.
///
/// Also the entry point for opening a dine-in session: select one or more tables — free tables
/// and tables in cleaning — tap <b>Iniciar atendimento</b>, confirm how many are seated and create
/// the session, then navigate straight into it. <b>Liberar mesa</b> puts selected cleaning tables
/// back to free. Tapping an occupied table opens its session.
///
/// Refreshes on load, on every realtime message, on resync and on demand.
///
/// <see cref="ViewMode"/> switches between the compact table grid and the drawn floor plan.
/// </summary>
public sealed partial class FloorViewModel : ViewModelBase, IPageViewModel, IRealtimeAware
{
    /// <summary>The layouts offered in the header — purely a display preference, nothing is stored.</summary>
    public static IReadOnlyList<FloorViewMode> ViewModes { get; } =
    [
        new(IsPlan: false, Label: "Mesas"),
        new(IsPlan: true, Label: "Planta"),
    ];

    public const string TableNotCleaning = "table_not_cleaning";

    private readonly ApiClient _api;
    private UserContext _context;
    private readonly INavigator _navigator;
    private readonly RefreshCoalescer _refresh;
    private CouvertSettingsResponse? _couvert;
    private readonly Dictionary<Guid, TableTileViewModel> _tiles = new();

    public ObservableCollection<FloorAreaViewModel> Areas { get; } = new();
    public ObservableCollection<StatusTallyViewModel> StatusTally { get; } = new();
    public ObservableCollection<OpenSessionRowViewModel> OpenSessions { get; } = new();

    public FloorViewModel(ApiClient api, UserContext context, INavigator navigator)
    {
        _api = api;
        _context = context;
        _navigator = navigator;
        // All load triggers go through the coalescer so overlapping requests share one map fetch
        // instead of racing to apply.
        _refresh = new RefreshCoalescer(() => LoadCoreAsync());
        GuestCountInput = 2m;
        Plan = new FloorPlanBoardViewModel(api, context, this);
        Plan.PropertyChanged += (_, e) =>
        {
            // Editing lends the pane the centre column; returning to play hands it back.
            if (e.PropertyName == nameof(FloorPlanBoardViewModel.IsEditing))
                OnPropertyChanged(nameof(ContentSpan));
        };
        // Set last, after Plan exists, because the change handler reads Plan.
        ViewMode = ViewModes[0];
    }

    /// <summary>The plan spans three columns while editing, one otherwise.</summary>
    public int ContentSpan => Plan.IsEditing ? 3 : 1;

    /// <summary>The drawn floor plan board.</summary>
    public FloorPlanBoardViewModel Plan { get; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsPlanView), nameof(IsTileView))]
    public partial FloorViewMode ViewMode { get; set; }

    public bool IsPlanView => ViewMode.IsPlan;
    public bool IsTileView => !ViewMode.IsPlan;

    public string Title => "Salão";

    /// <summary>Every table across all areas — what the header counts from.</summary>
    public IEnumerable<TableTileViewModel> Tiles => Areas.SelectMany(a => a.Tables);

    public bool HasOpenSessions => OpenSessions.Count > 0;
    public string OpenSessionCountText => OpenSessions.Count.ToString();

    [ObservableProperty]
    public partial string MetaText { get; set; } = string.Empty;

    /// <summary>How many tables are currently selected.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasSelection), nameof(SelectionTitle), nameof(SelectionDetailText)), NotifyCanExecuteChangedFor(nameof(OpenSessionCommand)), NotifyCanExecuteChangedFor(nameof(ClearSelectionCommand))]
    public partial int SelectedCount { get; set; }

    [ObservableProperty]
    public partial bool IsLoaded { get; set; }

    public bool HasSelection => SelectedCount > 0;

    /// <summary>
    /// The detail strip's strong left line — "Mesa 02", or for several tables "Mesas 02+03".
    /// </summary>
    internal static string TablesName(IReadOnlyList<string> codes) => codes.Count switch
    {
        0 => string.Empty,
        1 => $"Mesa {codes[0]}",
        _ => $"Mesas {string.Join("+", codes)}",
    };

    public string SelectionTitle => TablesName([.. SelectedTiles.Select(t => t.Code)]);

    /// <summary>
    /// The detail strip's right-side summary: area of the selection, total seats and how many
    /// selected tables are free vs in cleaning — derived from the current selection.
    /// </summary>
    public string SelectionDetailText
    {
        get
        {
            var tiles = SelectedTiles.ToList();
            if (tiles.Count == 0)
                return "Selecione mesas livres ou em limpeza para abrir um atendimento, ou uma mesa ocupada para ver o atendimento.";

            var areas = string.Join(", ", tiles.Select(t => t.AreaName).Distinct());
            var cleaning = tiles.Count(t => t.IsCleaning);
            // A single table shows its own status; several show the cleaning count, or "livres"
            // when none is cleaning.
            var status = tiles.Count == 1 ? tiles[0].StatusText.ToLowerInvariant()
                : cleaning > 0 ? $"{cleaning} em limpeza"
                : "livres";
            var seats = tiles.Sum(t => t.Seats);
            return $"{areas} · {Plural(seats, "lugar", "lugares")} · {status}";
        }
    }

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(OpenSessionCommand))]
    public partial decimal? GuestCountInput { get; set; }

    /// <summary>True when couvert is enabled, an attraction is set for today and it applies to the
    /// selection's areas — the detail strip then shows the cover.</summary>
    public bool ShowsCouvert => _couvert is { Enabled: true, Today: not null }
        && HasSelection
        && (_couvert.AreaIds.Count == 0 || SelectedTiles.Any(t => _couvert.AreaIds.Contains(t.AreaId)));

    public string CouvertAmountText => _couvert?.Today is { } attraction
        ? $"{Money.Format(attraction.AmountCents)} / {(_couvert.Basis == "PER_TABLE" ? "mesa" : "pessoa")}"
        : string.Empty;

    public string CouvertDetailText => _couvert?.Today is { } attraction
        ? $"{attraction.Name} · {attraction.StartsAt} – {attraction.EndsAt} · cobrado no fechamento"
        : string.Empty;

    public const int MaxGuests = 99;

    [RelayCommand]
    private void IncreaseGuests() => GuestCountInput = Math.Min(MaxGuests, (GuestCountInput ?? 0m) + 1m);

    [RelayCommand]
    private void DecreaseGuests() => GuestCountInput = Math.Max(0m, (GuestCountInput ?? 0m) - 1m);

    /// <summary>Cleaning tiles among the current selection — drives "Liberar mesa".</summary>
    public bool HasCleaningSelection => SelectedTiles.Any(t => t.IsCleaning);

    public bool ShowTableValues => _context.Unit.ShowTableValues;

    /// <summary>Tiles the user has picked, across all areas.</summary>
    private IEnumerable<TableTileViewModel> SelectedTiles => Tiles.Where(t => t.IsSelected);

    /// <summary>Reload the floor (called on entry). Coalesces concurrent refresh requests.</summary>
    public Task LoadAsync() => _refresh.RequestAsync();

    /// <summary>Swaps the context used for new requests and reloads.</summary>
    internal void UpdateContext(UserContext context)
    {
        _context = context;
        OnPropertyChanged(nameof(ShowTableValues));
        _refresh.RequestAsync();
    }

    /// <inheritdoc/>
    public Task ResyncAsync() => _refresh.RequestAsync();

    /// <inheritdoc/>
    public Task? PendingRefresh => _refresh.Current;

    /// <inheritdoc/>
    public void OnRealtimeMessage(RealtimeMessage message)
    {
        // A published plan reloads the drawn board and still falls through to a map refresh below,
        // as the plan's tables share this floor.
        if (message.EventType.StartsWith("floor_plan.", StringComparison.Ordinal))
            _ = Plan.OnPlanPublishedAsync();
        // Cash and service-fee events change nothing the floor shows.
        if (message.EventType.StartsWith("cash_session.", StringComparison.Ordinal)
            || message.EventType.StartsWith("service_fee.", StringComparison.Ordinal))
            return;
        _refresh.RequestAsync();
    }

    [RelayCommand]
    private Task RefreshAsync() => _refresh.RequestAsync();

    private async Task LoadCoreAsync()
        => await RunAsync(async () =>
        {
            var map = await _api.GetTableMapAsync();
            Apply(map);
            IsLoaded = true;
        });

    internal void UpdateCouvert(CouvertSettingsResponse couvert)
    {
        _couvert = couvert;
        OnPropertyChanged(nameof(ShowsCouvert));
        OnPropertyChanged(nameof(CouvertAmountText));
        OnPropertyChanged(nameof(CouvertDetailText));
    }

    /// <summary>
    /// Tiles are kept by table id across reloads, so an entry that reappears reuses its view model
    /// and keeps its selection; ids missing from the new map are dropped from the cache.
    /// </summary>
    internal void Apply(IReadOnlyList<TableMapEntry> map)
    {
        // Group by area and order each area's tables by the server's display order (then code).
        var groups = map
            .GroupBy(t => t.AreaId)
            .Select(g => (AreaId: g.Key,
                          Name: g.First().AreaName ?? "Sem área",
                          Tables: g.OrderBy(t => t.DisplayOrder).ThenBy(t => t.Code, StringComparer.OrdinalIgnoreCase).ToList()))
            .ToList();

        foreach (var entry in map)
        {
            if (!_tiles.TryGetValue(entry.Id, out var tile))
            {
                tile = new TableTileViewModel(entry.Id, Activate);
                _tiles[entry.Id] = tile;
            }
            tile.Update(entry, ShowTableValues);
            // A table whose new status no longer allows selection (seated from another terminal,
            // say) is deselected here, so a stale pick cannot be carried into an open or release.
            if (tile.IsSelected && !tile.IsSelectable) tile.IsSelected = false;
        }
        // ToList snapshots the stale keys first, because removing from the dictionary while
        // enumerating its key view would throw.
        foreach (var gone in _tiles.Keys.Except(map.Select(t => t.Id)).ToList()) _tiles.Remove(gone);

        // Rebuild the area/tile collections only when the group structure changed (a table added or
        // removed, an area moved) — routine reloads just refresh tile values in place so selection
        // and bindings survive a plain status change.
        var structureChanged = Areas.Count != groups.Count
            || groups.Where((g, i) => Areas[i].AreaId != g.AreaId
                || !Areas[i].Tables.Select(t => t.Id).SequenceEqual(g.Tables.Select(t => t.Id))).Any();
        // Rebuilding is only needed when area order or the per-area table id sequence differs;
        // otherwise only names are copied, since the same tile instances are already in place and
        // were updated above.
        if (structureChanged)
        {
            Areas.Clear();
            foreach (var g in groups)
            {
                var area = new FloorAreaViewModel(g.AreaId, g.Name);
                foreach (var t in g.Tables) area.Tables.Add(_tiles[t.Id]);
                Areas.Add(area);
            }
        }
        else
            for (var i = 0; i < groups.Count; i++)
                Areas[i].Name = groups[i].Name;

        // Summaries run after the rebuild-or-rename branch, so they always read the final tile
        // set.
        foreach (var area in Areas) area.UpdateSummary();

        ApplySummary(map);
        // Selection is recounted after tiles may have been deselected above; the header and detail
        // strip depend on it.
        UpdateSelection();
        Plan.OnMapChanged();
    }

    /// <summary>
    /// Rebuilds the status tally, the open-session list (one row per session) and the header line.
    /// </summary>
    private void ApplySummary(IReadOnlyList<TableMapEntry> map)
    {
        var tiles = Tiles.ToList();

        StatusTally.Clear();
        foreach (var status in StatusTallyViewModel.Order)
            StatusTally.Add(new StatusTallyViewModel(status, tiles.Count(t => t.Status == status)));

        OpenSessions.Clear();
        // Several tables can share one session, so rows are grouped by session id; each row is
        // ordered and labelled by the first tile's code, e.g. tables 02 and 03 in one session give
        // a single "Mesas 02+03" row.
        foreach (var group in tiles
                     .Where(t => t.ServiceSessionId is not null)
                     .GroupBy(t => t.ServiceSessionId!.Value)
                     .OrderBy(g => g.First().Code, StringComparer.OrdinalIgnoreCase))
        {
            // Only the first non-empty total in the group is shown, so a session's total is not
            // repeated or summed across its tables.
            var total = group.Select(t => t.TotalText).FirstOrDefault(t => !string.IsNullOrEmpty(t)) ?? string.Empty;
            OpenSessions.Add(new OpenSessionRowViewModel(
                group.Key, group.First().SessionCode, TablesName([.. group.Select(t => t.Code)]),
                total, _navigator.OpenSession));
        }

        OnPropertyChanged(nameof(HasOpenSessions));
        OnPropertyChanged(nameof(OpenSessionCountText));

        // Active count comes from the raw map rather than from tiles, and excludes entries flagged
        // inactive either way.
        var activeCount = map.Count(t => t.Active && t.Status != "INACTIVE");
        // Late and closing tables are still seated, so they count as occupied; late ones also get
        // their own suffix, shown only when at least one exists.
        var occupiedCount = tiles.Count(t => t.Status is TableTileStatus.Occupied or TableTileStatus.Late or TableTileStatus.Closing);
        var lateCount = tiles.Count(t => t.Status == TableTileStatus.Late);
        MetaText = $"{_context.Unit.Name} · {Plural(activeCount, "mesa", "mesas")} · {Plural(occupiedCount, "ocupada", "ocupadas")}"
            + (lateCount > 0 ? $" · {Plural(lateCount, "atrasada", "atrasadas")}" : string.Empty);
    }

    private static string Plural(int count, string one, string many) => $"{count} {(count == 1 ? one : many)}";

    /// <summary>
    /// Free and cleaning tiles toggle selection; inactive tiles only explain themselves; any other
    /// status opens the tile's session when it has one and otherwise does nothing.
    /// </summary>
    private void Activate(TableTileViewModel tile)
    {
        // Any earlier hint is cleared first so a tap never leaves an unrelated message behind.
        InfoMessage = null;
        switch (tile.Status)
        {
            case TableTileStatus.Free:
            {
                tile.IsSelected = !tile.IsSelected;
                UpdateSelection();
                break;
            }
            case TableTileStatus.Cleaning:
            {
                tile.IsSelected = !tile.IsSelected;
                UpdateSelection();
                if (tile.IsSelected)
                    InfoMessage = $"Mesa {tile.Code} em limpeza: \"Liberar mesa (L)\" quando estiver pronta, ou abra o atendimento direto.";
                break;
            }
            case TableTileStatus.Inactive:
                InfoMessage = $"Mesa {tile.Code} está inativa.";
                break;
            default:
                if (tile.ServiceSessionId is { } id)
                    _navigator.OpenSession(id);
                break;
        }
    }

    private void UpdateSelection()
    {
        SelectedCount = SelectedTiles.Count();
        OnPropertyChanged(nameof(SelectionTitle));
        OnPropertyChanged(nameof(SelectionDetailText));
        OnPropertyChanged(nameof(ShowsCouvert));
        OnPropertyChanged(nameof(HasCleaningSelection));
        ReleaseSelectedCommand.NotifyCanExecuteChanged();
        Plan.OnMapChanged();
    }

    public bool CanRelease => _context.Can("service.open");

    private bool CanReleaseSelected() => CanRelease && HasCleaningSelection;

    [RelayCommand(CanExecute = nameof(CanReleaseSelected))]
    private async Task ReleaseSelectedAsync()
    {
        // Results are gathered outside RunAsync so the summary message and refresh decision can
        // run after it, even if a later release fails.
        var released = new List<string>();
        var alreadyFree = new List<string>();

        var succeeded = await RunAsync(async () =>
        {
            // The cleaning tiles are snapshotted with ToList because each loop pass deselects a
            // tile, which would otherwise change the sequence being enumerated.
            foreach (var tile in SelectedTiles.Where(t => t.IsCleaning).ToList())
            {
                try
                {
                    var entry = await _api.ReleaseTableAsync(tile.Id);
                    tile.Update(entry, ShowTableValues);
                    released.Add(tile.Code);
                }
                catch (ApiException exception) when (exception.Code == TableNotCleaning)
                {
                    alreadyFree.Add(tile.Code);
                }
                // Each processed tile is deselected whether it was released here or found already
                // free.
                tile.IsSelected = false;
            }
        }, reportFailure: true);

        UpdateSelection();
        // Released tiles were updated from the response, but the legend, the area's "em uso" and the
        // header are built on a load, and a table freed elsewhere is stale: either way, reload. The
        // load clears the messages, so it is skipped when a release failed, and the summary is set
        // after it.
        if (succeeded && (released.Count > 0 || alreadyFree.Count > 0)) await _refresh.RequestAsync();

        if (released.Count > 0 || alreadyFree.Count > 0)
        {
            InfoMessage = string.Join(" ", new[]
            {
                released.Count > 0 ? $"Liberada(s): mesa {string.Join(", ", released)}." : null,
                alreadyFree.Count > 0 ? $"Já liberada(s) por outro terminal: mesa {string.Join(", ", alreadyFree)}." : null,
            }.Where(m => m is not null));
        }
    }

    /// <summary>
    /// Zero guests is accepted; a null input, an empty field, blocks opening.
    /// </summary>
    private bool CanOpenSession() => SelectedCount > 0 && GuestCountInput is >= 0;

    [RelayCommand(CanExecute = nameof(CanOpenSession))]
    private async Task OpenSessionAsync()
    {
        // Ids are captured before the request so the selection sent is the one shown when tapped.
        var tableIds = SelectedTiles.Select(t => t.Id).ToList();

        SessionResponse? opened = null;
        var succeeded = await RunAsync(async () =>
        {
            var session = await _api.OpenSessionAsync(
                new OpenSessionRequest("DINE_IN", tableIds, (int)(GuestCountInput ?? 0m), null, null));
            opened = session;
        }, reportFailure: true);

        // Clear the selection only on success — a failed open (a table seated meanwhile) keeps it
        // so the attendant can pick differently, and the floor reloads.
        if (succeeded && opened is not null)
        {
            foreach (var tile in Tiles) tile.IsSelected = false;
            UpdateSelection();

            _navigator.OpenSession(opened.Id);
        }
        else
        {
            // The reload is not awaited so the command finishes while the floor refreshes the
            // tables that caused the failure.
            _ = _refresh.RequestAsync();
        }
    }

    [RelayCommand(CanExecute = nameof(HasSelection))]
    private void ClearSelection()
    {
        foreach (var tile in Tiles) tile.IsSelected = false;
        UpdateSelection();
    }

    /// <summary>Loads the plan the first time it is shown.</summary>
    partial void OnViewModeChanged(FloorViewMode value)
    {
        // The plan loads lazily on first switch; later switches reuse the loaded layout.
        if (value.IsPlan && !Plan.HasLayout) Plan.LoadAsync();
    }
}
