using System.Collections.ObjectModel;
using Avalonia;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Solretor.Contracts;
using Solretor.Desktop.Services;

namespace Solretor.Desktop.ViewModels.Management;

/// <summary>A period chip: TODAY/WEEK/MONTH with its civil label</summary>
public sealed record PeriodOption(string Code, string Label);

/// <summary>
/// The closing-time report for the manager, read from the server report: revenue + reference + trend,
/// kitchen stations, top items by revenue, forecast vs actual per hour, live occupancy, average
/// preparation — a preparation past the configured SLA is highlighted. Loads on open and on every
/// period change.
/// </summary>
public sealed partial class DayViewViewModel : ViewModelBase, IPageViewModel, IRealtimeAware
{
    private readonly ApiClient _api;

    private readonly RefreshCoalescer _refresh;

    /// <summary>
    /// Holds the in-flight debounce task; a completed or null task means the next qualifying event
    /// may arm a new window.
    /// </summary>
    private Task? _debounced;

    /// <summary>
    /// False while the constructor assigns the first period, so that assignment does not fire a
    /// load before the view asks for one.
    /// </summary>
    private readonly bool _ready;

    /// <summary>
    /// Live-refresh debounce window: the first bill/production event arms 3s of silence and only then
    /// reloads once — a busy service's burst of closes/deliveries results in ONE read, not one per
    /// event. Tests override per instance (ZERO).
    /// </summary>
    internal TimeSpan RealtimeDebounce { get; set; } = TimeSpan.FromSeconds(3);

    public DayViewViewModel(ApiClient api)
    {
        _api = api;
        // Every load path goes through this coalescer, so explicit refreshes, period changes and
        // realtime reloads share one read pipeline.
        _refresh = new(LoadCoreAsync);
        Periods = [new("TODAY", "Hoje"), new("WEEK", "7 dias"), new("MONTH", "Mês")];
        SelectedPeriod = Periods[0];
        _ready = true;
    }

    public string Title => "Visão do dia";

    public IReadOnlyList<PeriodOption> Periods { get; }

    [ObservableProperty]
    private PeriodOption selectedPeriod;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasReport), nameof(RevenueText), nameof(ReferenceRevenueText), nameof(RevenueTrendText),
        nameof(RevenueComparisonText), nameof(ClosedBillsText), nameof(AverageTicketText), nameof(ReferenceTicketText),
        nameof(TicketComparisonText), nameof(OccupancyText), nameof(OccupancyValueText), nameof(PrepText), nameof(SlaText),
        nameof(IsPrepOverSla), nameof(PeriodRangeText), nameof(HasTopItems), nameof(HasStations), nameof(HasForecast),
        nameof(HasHourlyRevenue), nameof(HourlyEmptyText), nameof(HasCouvert), nameof(CouvertText), nameof(CouvertPeopleText))]
    private DayViewResponse? report;

    public bool HasReport => Report is not null;

    public string PeriodRangeText => Report is null
        ? string.Empty
        : $"{Labels.DateTime(Report.From)} a {Labels.DateTime(Report.To)} ({Report.Timezone})";

    public string RevenueText => Money.Format(Report?.RevenueCents);

    public string ReferenceRevenueText => Report?.ReferenceRevenueCents is { } reference
        ? Money.Format(reference)
        : "sem referência ainda";

    public string RevenueComparisonText => $"Referência: {Labels.Comparison(Report?.RevenueComparison)}";

    public string RevenueTrendText => Trend(Report?.RevenueCents, Report?.ReferenceRevenueCents);

    public string ClosedBillsText => Report is null
        ? "—"
        : Report.ClosedBills == 1 ? "1 conta fechada" : $"{Report.ClosedBills} contas fechadas";

    public string AverageTicketText => Report?.AverageTicketCents is { } ticket
        ? Money.Format(ticket)
        : "—";

    public string ReferenceTicketText => Report?.ReferenceAverageTicketCents is { } reference
        ? Money.Format(reference)
        : "sem referência ainda";

    public string TicketComparisonText =>
        $"Referência: {Labels.Comparison(Report?.AverageTicketComparison)} · {Trend(Report?.AverageTicketCents, Report?.ReferenceAverageTicketCents)}";

    public string OccupancyText => Report is null
        ? "—"
        : $"{Report.OccupiedTables} de {Report.ActiveTables} mesas ocupadas agora";

    public string OccupancyValueText => Report is null
        ? "—"
        : $"{Report.OccupiedTables} / {Report.ActiveTables}";

    public string PrepText => Report?.AveragePrepSeconds is { } seconds
        ? Labels.Seconds(seconds)
        : "sem pedidos concluídos";

    public string SlaText => Report is null ? "—" : $"meta: {Report.SlaMinutes} min";

    /// <summary>Couvert artístico charged for the service — zero-valued reports hide the gauge</summary>
    public bool HasCouvert => Report is { CouvertCents: not 0 };

    public string CouvertText => Money.Format(Report?.CouvertCents);

    /// <summary>Who was charged versus who was exempted</summary>
    public string CouvertPeopleText => Report is null
        ? "—"
        : $"{Report.CouvertChargedPeople} cobradas · {Report.CouvertExemptPeople} isentas";

    /// <summary>The preparation SLA breach the manager must see at a glance</summary>
    public bool IsPrepOverSla => Report is { AveragePrepSeconds: { } average } && average > Report.SlaMinutes * 60L;

    public bool HasStations => Stations.Count > 0;

    public bool HasTopItems => TopItems.Count > 0;

    public bool HasForecast => Hours.Any(h => h.IsForecast);

    /// <summary>
    /// Forecast buckets count here too, so the chart can show with forecast bars alone even before
    /// any bill is closed.
    /// </summary>
    public bool HasHourlyRevenue => Hours.Any(h => h.RevenueCents > 0);

    public string HourlyEmptyText => Report?.Period == "TODAY"
        ? "Nenhuma conta fechada hoje até agora. A previsão das próximas horas aparece quando houver o mesmo dia da semana nas semanas anteriores para comparar."
        : "Nenhuma conta fechada no período.";

    /// <summary>One bar per known hour: known revenue, plus the honest forecast for remaining hours.</summary>
    public ObservableCollection<HourBarViewModel> Hours { get; } = [];

    public ObservableCollection<StationRowViewModel> Stations { get; } = [];

    public ObservableCollection<TopItemRowViewModel> TopItems { get; } = [];

    /// <summary>Awaits the most recent shell refresh; primarily useful to tests.</summary>
    public Task PendingRefresh => _refresh.Current;

    /// <summary>Entry point for every explicit view request: initial load, refresh/tab entry, failed-first-load retry and period changes.</summary>
    public Task LoadAsync() => _refresh.RequestAsync();

    /// <summary>Entry point for gateway reconnection and sequence gaps: one replacement fetch.</summary>
    public Task ResyncAsync() => _refresh.RequestAsync();

    /// <summary>
    /// Live refresh, honestly scoped: reports aggregate closed bills and live tables, so any bill or
    /// kitchen event can change them. Coalesced: the first event arms a debounce window, later events
    /// inside it are absorbed, and the window ends in a single coalesced reload — a busy service's
    /// burst lands ONE read, never one per event.
    /// </summary>
    public void OnRealtimeMessage(RealtimeMessage message)
    {
        // A null event type is treated as empty, so it matches neither prefix and is ignored.
        var type = message.EventType ?? string.Empty;
        if (!type.StartsWith("bill.", StringComparison.Ordinal)
         && !type.StartsWith("production_ticket.", StringComparison.Ordinal))
            return;

        // A debounce is already armed: its closing reload reflects this event too, so a second task
        // would only duplicate the same read.
        if (_debounced is { IsCompleted: false })
            return;

        _debounced = DebouncedRefreshAsync();
    }

    /// <summary>Awaits any message-scoped debounced refresh; primarily useful to tests.</summary>
    public Task PendingRealtime => _debounced ?? Task.CompletedTask;

    private async Task DebouncedRefreshAsync()
    {
        // A zero or negative window skips the delay, letting tests reload at once.
        if (RealtimeDebounce > TimeSpan.Zero)
            await Task.Delay(RealtimeDebounce);

        await _refresh.RequestAsync();
    }

    [RelayCommand]
    private Task RefreshAsync() => _refresh.RequestAsync();

    private Task LoadCoreAsync() => RunAsync(async () =>
    {
        var report = await _api.GetDayViewAsync(SelectedPeriod.Code);
        Apply(report);
    }, false);

    private void Apply(DayViewResponse report)
    {
        Hours.Clear();
        // The busiest hour sets the scale for all bars, forecast hours included; an empty or null
        // list gives zero, which yields flat bars.
        var maxCents = report.Hourly?.Select(h => h.RevenueCents).DefaultIfEmpty(0).Max() ?? 0;
        // Buckets are sorted by hour here, so the chart stays chronological whatever order the
        // server sends.
        foreach (var bucket in (report.Hourly ?? []).OrderBy(h => h.Hour))
            Hours.Add(new(bucket, maxCents));

        Stations.Clear();
        var stations = report.Stations ?? [];
        for (var i = 0; i < stations.Count; i++)
        {
            // Only the last row is flagged so that no divider is drawn under the final station.
            Stations.Add(new(stations[i], report.SlaMinutes, i == stations.Count - 1));
        }

        TopItems.Clear();
        var items = report.TopItems ?? [];
        for (var i = 0; i < items.Count; i++)
        {
            // Rank is one-based and follows the server order, which is taken as already sorted by
            // revenue.
            TopItems.Add(new(i + 1, items[i], i == items.Count - 1));
        }

        // Report is assigned last, after the collections are rebuilt, so its change notifications
        // reach bindings that see the new rows.
        Report = report;
    }

    private static string Trend(long? value, long? reference) => (value, reference) switch
    {
        (null, _) or (_, null) => "sem comparação",
        var (current, baseline) when current > baseline => "acima da referência",
        var (current, baseline) when current < baseline => "abaixo da referência",
        _ => "igual à referência",
    };

    /// <summary>
    /// The refresh is not awaited; failures are left to the coalescer and RunAsync.
    /// </summary>
    partial void OnSelectedPeriodChanged(PeriodOption value) { if (_ready) _refresh.RequestAsync(); }
}
