using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Solretor.Contracts;
using Solretor.Desktop.Services;
using System.Collections.ObjectModel;


namespace Solretor.Desktop.ViewModels.Management;

/// <summary>
/// How the "couvert artístico" is charged: per person or per table.
/// </summary>
public sealed record CouvertBasisOption(string Code, string Label)
{
    /// <summary>
    /// The pickers display this text, since the options are bound as plain objects.
    /// </summary>
    public override string ToString() => Label;
}

/// <summary>
/// How the couvert revenue is split between the house and the performer. In percentage mode the
/// artist's cut is entered as a percentage, which the API is sent as a fraction.
/// </summary>
public sealed record CouvertPayoutOption(string Code, string Label)
{
    /// <summary>
    /// The pickers display this text, since the options are bound as plain objects.
    /// </summary>
    public override string ToString() => Label;
}

public sealed partial class CouvertEditorViewModel : ViewModelBase
{
    private readonly ApiClient _api;
    private readonly UserContext _context;

    [ObservableProperty]
    public partial bool Enabled { get; set; }

    [ObservableProperty]
    public partial string AmountText { get; set; }

    [ObservableProperty]
    public partial string StartsAtText { get; set; }

    [ObservableProperty]
    public partial string EndsAtText { get; set; }

    [ObservableProperty]
    public partial CouvertBasisOption SelectedBasis { get; set; }

    [ObservableProperty]
    public partial string? ExemptAfterText { get; set; }

    [ObservableProperty]
    public partial decimal? ExemptChildrenMaxAge { get; set; }

    [ObservableProperty]
    public partial bool WaiterMayExempt { get; set; }

    [ObservableProperty]
    public partial bool PrintNotice { get; set; } = true;

    /// <summary>
    /// The currently selected repasse mode. The percentage input only applies in <c>PERCENTAGE</c>,
    /// so <see cref="IsPercentagePayout"/> tracks it and drives that input's visibility.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsPercentagePayout))]
    public partial CouvertPayoutOption SelectedPayout { get; set; }

    /// <summary>
    /// <c>true</c> when the artist is paid a percentage of the couvert rather than the whole amount;
    /// only then does <see cref="PayoutPercent"/> mean something.
    /// </summary>
    public bool IsPercentagePayout => SelectedPayout.Code == "PERCENTAGE";

    /// <summary>
    /// The artist's cut of the couvert, shown as a whole percentage (<c>35</c> = 35%) and converted
    /// to the 0–1 fraction the API expects when building the request.
    /// </summary>
    [ObservableProperty]
    public partial decimal? PayoutPercent { get; set; }

    /// <summary>
    /// Today's attraction, refreshed from every loaded settings response. <c>null</c> when the
    /// venue isn't featuring anyone tonight.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TodayText), nameof(HasToday))]
    public partial CouvertAttractionResponse? Today { get; set; }

    /// <summary>
    /// Whether there's an attraction for today; drives the empty-state notice.
    /// </summary>
    public bool HasToday => Today is not null;

    /// <summary>
    /// One line for the top of the page: who plays tonight, over what window and at what price.
    /// </summary>
    public string TodayText =>
        Today is { } t
            ? $"{t.Name} · {t.StartsAt} – {t.EndsAt} · {Money.Format(t.AmountCents)} por pessoa"
            : "Nenhuma atração hoje: nenhuma conta recebe couvert.";

    /// <summary>
    /// Whether the agenda card should show its empty state — no attraction scheduled for the next
    /// week. Recomputed in <see cref="LoadAgendaAsync"/> alongside the list it reflects.
    /// </summary>
    public bool HasAttractions => Attractions.Count > 0;

    /// <summary>
    /// The day the new attraction is scheduled for. The other fields of the new attraction are
    /// entered as text and validated when building the request.
    /// </summary>
    [ObservableProperty]
    public partial DateTimeOffset? NewAttractionDate { get; set; }

    [ObservableProperty]
    public partial string NewAttractionName { get; set; }

    [ObservableProperty]
    public partial string NewAttractionStartsAt { get; set; }

    [ObservableProperty]
    public partial string NewAttractionEndsAt { get; set; }

    [ObservableProperty]
    public partial string NewAttractionAmountText { get; set; }

    public IReadOnlyList<CouvertBasisOption> Bases { get; } =
    [
        new("PER_PERSON", "Por pessoa"),
        new("PER_TABLE", "Por mesa")
    ];

    public IReadOnlyList<CouvertPayoutOption> Payouts { get; } =
    [
        new("FULL", "Integral ao artista"),
        new("PERCENTAGE", "Percentual")
    ];

    /// <summary>
    /// The areas the charge applies to, each shown as a check-marked row. Empty until
    /// <see cref="SetAreas"/> is fed by the host after it loads the area catalogue.
    /// </summary>
    public ObservableCollection<CouvertAreaViewModel> Areas { get; } = [];

    /// <summary>
    /// The attractions scheduled from today through the next week. Loaded alongside today's
    /// attraction by every <see cref="LoadAsync"/> so the two views show the state of the same moment.
    /// </summary>
    public ObservableCollection<CouvertAttractionRowViewModel> Attractions { get; } = [];

    public CouvertEditorViewModel(ApiClient api, UserContext context)
    {
        _api = api;
        _context = context;

        // This is read once at construction; a permission change takes effect only in a new
        // instance.
        CanManage = context.Can("couvert.manage");
        AmountText = string.Empty;
        StartsAtText = "20:00";
        EndsAtText = "23:00";
        ExemptAfterText = string.Empty;
        NewAttractionName = string.Empty;
        NewAttractionAmountText = string.Empty;
        NewAttractionStartsAt = "20:00";
        NewAttractionEndsAt = "23:00";
        // The new attraction defaults to the local date today.
        NewAttractionDate = DateTimeOffset.Now.Date;
        SelectedBasis = Bases[0];
        SelectedPayout = Payouts[0];
    }

    public bool CanManage { get; }

    public async Task LoadAsync()
    {
        await RunAsync(async () =>
        {
            var settings = await _api.GetCouvertSettingsAsync();
            // Apply must come before the agenda load, because each row's tonight flag compares
            // against Today as set here.
            Apply(settings);
            await LoadAgendaAsync();
        });
    }

    [RelayCommand]
    private Task RefreshAsync() => LoadAsync();

    [RelayCommand]
    private async Task SaveAsync()
    {
        // Validation happens before any call, so an invalid form never reaches the API and shows
        // only its first error.
        if (!TryBuildSettings(out var request, out var error))
        {
            ErrorMessage = error;
            return;
        }

        CouvertSettingsResponse? saved = null;
        // The response is captured through the closure, so it is only non-null when the call
        // completed. On failure the form keeps the user's unsaved edits.
        var ok = await RunAsync(async () => saved = await _api.SaveCouvertSettingsAsync(request!), suppressBusy: true);
        if (ok && saved is not null)
        {
            Apply(saved);
            // The message follows the saved state the server returned, not the checkbox as it was
            // before saving.
            InfoMessage = saved.Enabled
                ? "Couvert salvo. Vale para contas geradas a partir de agora; contas já abertas mantêm o valor lançado."
                : "Couvert desligado. Nenhuma conta nova recebe a cobrança.";
        }
    }

    [RelayCommand]
    private async Task AddAttractionAsync()
    {
        // The fields are validated before building the request, so a bad value shows a message
        // instead of reaching the API.
        if (NewAttractionDate is not { } dateOffset)
        {
            ErrorMessage = "Informe o dia da atração.";
            return;
        }

        if (string.IsNullOrWhiteSpace(NewAttractionName))
        {
            ErrorMessage = "Informe o nome da atração.";
            return;
        }

        if (!MoneyInput.TryParseCents(NewAttractionAmountText, out var amountCents, out var amountError))
        {
            ErrorMessage = $"Valor por pessoa: {amountError}";
            return;
        }

        if (!IsTime(NewAttractionStartsAt) || !IsTime(NewAttractionEndsAt))
        {
            ErrorMessage = "Informe a janela da atração no formato HH:mm.";
            return;
        }

        // Only the calendar date of the picked value is kept; its time and offset are dropped.
        var request = new CouvertAttractionRequest(
            DateOnly.FromDateTime(dateOffset.Date),
            NewAttractionName.Trim(),
            NewAttractionStartsAt,
            NewAttractionEndsAt,
            amountCents,
            true);

        var ok = await RunAsync(async () => await _api.SaveCouvertAttractionAsync(request), suppressBusy: true);
        // The other new-attraction fields are deliberately left untouched.
        if (ok)
        {
            // Clear only the name: the dialog stays open so several artists of the same night can
            // be queued one after another, while the day, window and value carry over as the defaults.
            NewAttractionName = string.Empty;
            // Only the agenda is refreshed here; Today and the rest of the settings form keep
            // their current values.
            await RunAsync(LoadAgendaAsync);
            InfoMessage = $"Atração de {dateOffset:dd/MM} salva.";
        }
    }

    /// <summary>
    /// Reloads the attraction agenda, from today through the next seven days.
    /// </summary>
    private async Task LoadAgendaAsync()
    {
        // This uses the local machine date, so "today" follows the desktop's clock and time zone.
        // The range ends seven days after today.
        var today = DateOnly.FromDateTime(DateTime.Now.Date);
        var response = await _api.GetCouvertAttractionsAsync(today, today.AddDays(7));

        Attractions.Clear();
        foreach (var attraction in response)
        {
            // This compares against whatever Today was last applied. After adding an attraction
            // only the agenda is reloaded, so Today keeps its earlier value.
            Attractions.Add(new CouvertAttractionRowViewModel(attraction, attraction.Id == Today?.Id));
        }

        // HasAttractions is computed from the collection and isn't raised by the collection
        // changes, so it is notified by hand after the rebuild.
        OnPropertyChanged(nameof(HasAttractions));
    }

    private bool TryBuildSettings(
        out CouvertSettingsRequest? request,
        out string? error)
    {
        request = null;
        error = null;

        if (!MoneyInput.TryParseCents(AmountText, out var amountCents, out var amountError))
        {
            error = $"Valor por pessoa: {amountError}";
            return false;
        }

        if (!IsTime(StartsAtText) || !IsTime(EndsAtText))
        {
            error = "Informe a janela no formato HH:mm.";
            return false;
        }

        if (!string.IsNullOrWhiteSpace(ExemptAfterText) && !IsTime(ExemptAfterText))
        {
            error = "A isenção por horário precisa estar no formato HH:mm.";
            return false;
        }

        // Precedence makes this read as "not above 0, or above 100". Null, zero, negative and
        // over-100 values are rejected; anything above 0 up to 100 inclusive passes. This check
        // only runs in percentage mode.
        if (IsPercentagePayout && PayoutPercent is not > 0m or > 100m)
        {
            error = "Informe o percentual do repasse ao artista, entre 1 e 100.";
            return false;
        }

        request = new CouvertSettingsRequest(
            Enabled,
            amountCents,
            StartsAtText.Trim(),
            EndsAtText.Trim(),
            SelectedBasis.Code,
            string.IsNullOrWhiteSpace(ExemptAfterText) ? null : ExemptAfterText.Trim(),
            ExemptChildrenMaxAge is { } age ? (int)age : null,
            WaiterMayExempt,
            PrintNotice,
            SelectedPayout.Code,
            // The field holds a whole percentage; the API wants the 0–1 fraction it is known by.
            IsPercentagePayout && PayoutPercent is { } percent ? percent / 100m : null,
            Areas.Where(a => a.IsCharged).Select(a => a.Id).ToList());
        return true;
    }

    private void Apply(CouvertSettingsResponse settings)
    {
        Enabled = settings.Enabled;
        AmountText = MoneyInput.Format(settings.DefaultAmountCents);
        StartsAtText = settings.DefaultStartsAt;
        EndsAtText = settings.DefaultEndsAt;
        // An unknown or missing code falls back to the first option, so the picker is never left
        // without a selection.
        SelectedBasis = Bases.FirstOrDefault(b => b.Code == settings.Basis) ?? Bases[0];
        ExemptAfterText = settings.ExemptAfter ?? string.Empty;
        // This widens the API's whole-number age to the editor's decimal.
        ExemptChildrenMaxAge = settings.ExemptChildrenMaxAge is { } age ? age : null;
        WaiterMayExempt = settings.WaiterMayExempt;
        PrintNotice = settings.PrintNotice;
        // As with the basis, an unrecognised payout code falls back to full payout to the artist.
        SelectedPayout = Payouts.FirstOrDefault(p => p.Code == settings.PayoutMode) ?? Payouts[0];
        // The API sends the artist's cut as a fraction; the field shows it as a whole percentage.
        PayoutPercent = settings.PayoutRate is { } rate ? Math.Round(rate * 100m, 2) : null;
        Today = settings.Today;

        // Whenever a default amount is set, seed the new attraction's value and window with the defaults.
        if (settings.DefaultAmountCents > 0)
        {
            NewAttractionAmountText = MoneyInput.Format(settings.DefaultAmountCents);
            NewAttractionStartsAt = settings.DefaultStartsAt;
            NewAttractionEndsAt = settings.DefaultEndsAt;
        }

        // A null area list means no area is charged. Only rows already present in Areas are
        // marked, so this depends on SetAreas having run first.
        var charged = settings.AreaIds?.ToHashSet() ?? [];
        foreach (var area in Areas)
        {
            area.IsCharged = charged.Contains(area.Id);
        }
    }

    /// <summary>
    /// Fills the charged-areas picker from the loaded catalogue. Only active areas are offered,
    /// ordered by display order and then by name.
    /// </summary>
    internal void SetAreas(IEnumerable<AreaResponse> areas)
    {
        // Rebuilt rows start without the charged marks from the last Apply. A later load or Apply
        // restores them.
        Areas.Clear();
        foreach (var area in areas.Where(a => a.Active).OrderBy(a => a.DisplayOrder).ThenBy(a => a.Name))
        {
            Areas.Add(new CouvertAreaViewModel(area.Id, area.Name));
        }
    }

    /// <summary>
    /// This needs exactly two-digit 24-hour hours and minutes, so "8:00" and padded input fail. The
    /// later Trim calls therefore only ever see values that already passed this check.
    /// </summary>
    private static bool IsTime(string value) =>
        TimeOnly.TryParseExact(value, "HH\\:mm", out _);
}
