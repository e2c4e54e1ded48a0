/*
 * Backs the operation settings page for the current unit: preparation-time target, table value
 * visibility, kitchen notice mode, service fee and comanda number range, plus child editors for
 * couvert, payment categories and payment settings. The constructor seeds the fields from the unit
 * in the user context. LoadAsync rebuilds the unit list, hands the areas to the couvert editor,
 * reads the comanda board and then loads each child editor in turn. SaveAsync and
 * SaveComandaRangeAsync check the input locally, send it, and overwrite the fields with what the
 * server returns. Only SaveAsync passes the saved settings to the change callback.
 */
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Solretor.Contracts;
using Solretor.Desktop.Services;

namespace Solretor.Desktop.ViewModels.Management;

/// Operation — per-unit operational settings, saved on the server and handed back through the change callback.
public sealed partial class UnitOperationViewModel : ViewModelBase, IPageViewModel
{
    private readonly ApiClient _api;
    private readonly UserContext _context;
    private readonly Action<OperationSettingsResponse> _onChanged;

    /// <summary>
    /// Cleared and refilled on every LoadAsync, so it only ever lists the latest server response.
    /// </summary>
    public ObservableCollection<UnitRowViewModel> Units { get; } = [];

    public UnitOperationViewModel(ApiClient api, UserContext context, Action<OperationSettingsResponse> onChanged)
    {
        _api = api;
        _context = context;
        _onChanged = onChanged;
        SlaInput = context.Unit.ProductionSlaMinutes;
        ShowTableValues = context.Unit.ShowTableValues;
        // Falls back to the first option, the board-only "SCREEN" mode, when the unit's stored
        // code matches none of the options.
        KitchenNotice = KitchenNoticeOptions.FirstOrDefault(o => o.Value == context.Unit.KitchenNotice) ?? KitchenNoticeOptions[0];
        ApplyServiceFee(context.Unit.ServiceFeeRate);
        Couvert = new CouvertEditorViewModel(api, context);
        PaymentCategories = new PaymentCategoriesEditorViewModel(api);
        PaymentSettings = new PaymentSettingsEditorViewModel(api);
    }

    public PaymentSettingsEditorViewModel PaymentSettings { get; }
    public PaymentCategoriesEditorViewModel PaymentCategories { get; }
    public CouvertEditorViewModel Couvert { get; }

    public string Title => "Operação";
    public string UnitName => _context.Unit.Name;

    [ObservableProperty] public partial decimal? SlaInput { get; set; }

    [ObservableProperty] public partial bool ShowTableValues { get; set; }

    /// How kitchen staff are told a comanda just went out: onto the monitoring board only, onto the slip
    /// printer only, or both.
    [ObservableProperty, NotifyPropertyChangedFor(nameof(KitchenNoticeHint))] public partial KitchenNoticeOption KitchenNotice { get; set; }

    /// Under the notice picker: the hint of the chosen option.
    public string KitchenNoticeHint => KitchenNotice.Hint;

    /// ON = every NEW account opens charging the service fee with the rate typed below.
    [ObservableProperty] public partial bool ChargeServiceFee { get; set; }

    /// <summary>
    /// Keeps "10" while the unit has no fee, so switching the fee on starts from a ready value.
    /// </summary>
    [ObservableProperty] public partial string ServiceFeePercentText { get; set; } = "10";

    /// <summary>
    /// A zero rate only turns the toggle off and leaves the percent text as it was, so the last
    /// typed rate comes back if the fee is switched on again.
    /// </summary>
    void ApplyServiceFee(decimal rate)
    {
        ChargeServiceFee = rate > 0m;
        if (rate > 0m)
        {
            // Strips the percent sign so the input holds the bare number that TryParseRate later
            // reads.
            ServiceFeePercentText = Labels.Percent(rate).TrimEnd('%');
        }
    }

    /// First and last comanda number: both set or both empty, at most 1,000 numbers apart.
    [ObservableProperty] public partial decimal? ComandaFirstInput { get; set; }

    [ObservableProperty] public partial decimal? ComandaLastInput { get; set; }

    [RelayCommand]
    private async Task SaveComandaRangeAsync()
    {
        // The explicit decimal-to-int conversion truncates, so 12.7 becomes 12.
        var first = ComandaFirstInput is { } f ? (int)f : (int?)null;
        var last = ComandaLastInput is { } l ? (int)l : (int?)null;
        // Rejects the input when exactly one end is set, when last is below first, or when the
        // ends are 1,000 or more apart. For example, 1 to 1000 spans 1,000 numbers and passes,
        // while 1 to 1001 is rejected. Two empty fields pass and clear the range.
        if ((first is null) != (last is null)
            || (first is not null && last is not null && (last.Value < first.Value || last.Value - first.Value >= 1000)))
        {
            ErrorMessage = "Comandas: informe o primeiro e o último número (o último maior ou igual), numa faixa de até 1.000, ou deixe os dois vazios.";
            return;
        }

        ComandaRangeResponse? saved = null;
        // The fields change only when the call succeeds and returns a response; the server's
        // numbers then replace the typed ones.
        if (await RunAsync(async () => saved = await _api.SetComandaRangeAsync(new ComandaRangeRequest(first, last)), success: true) && saved is not null)
        {
            ComandaFirstInput = saved.First;
            ComandaLastInput = saved.Last;
            InfoMessage = saved.First is null
                ? "Faixa de comandas removida."
                : $"Comandas de {saved.First} a {saved.Last}: a tela Atendimentos mostra as livres.";
        }
    }

    public async Task LoadAsync()
    {
        // The list, areas and comanda range share one RunAsync block, so a failing request stops
        // the steps after it inside the block.
        await RunAsync(async () =>
        {
            Units.Clear();
            foreach (var unit in (await _api.GetUnitsAsync()).OrderBy(u => u.Name))
            {
                // Units are sorted by name, and the current unit is recognised by id rather than
                // by name.
                Units.Add(new UnitRowViewModel(unit, unit.Id == _context.Unit.Id));
            }

            Couvert.SetAreas(await _api.GetAreasAsync());

            var board = await _api.GetComandaBoardAsync();
            ComandaFirstInput = board.First;
            ComandaLastInput = board.Last;
        }, showBusy: false);
        // The child editors load one after another, outside the RunAsync block above.
        await Couvert.LoadAsync();
        await PaymentCategories.LoadAsync();
        await PaymentSettings.LoadAsync();
    }

    public static IReadOnlyList<KitchenNoticeOption> KitchenNoticeOptions { get; } =
    [
        new("SCREEN", "Quadro na cozinha", "A cozinha abre o quadro no navegador, num tablet ou monitor do passe. Nada é impresso."),
        new("PRINTER", "Impressora no passe", "A comanda sai em papel e não há quadro. Sem ninguém marcando pronto, o garçom entrega direto."),
        new("BOTH", "Quadro e impressora", "A cozinha lê o quadro e recebe a comanda impressa como reserva.")
    ];

    [RelayCommand]
    private async Task SaveAsync()
    {
        // Rejects a missing value, anything outside 1–240 and fractions, so 30.5 is refused before
        // the (int) cast below can truncate it.
        if (SlaInput is not { } sla || sla < 1m || sla > 240m || sla != decimal.Truncate(sla))
        {
            ErrorMessage = "Tempo de preparo deve ser um número inteiro entre 1 e 240 minutos.";
            return;
        }

        // Stays 0 when the fee toggle is off, so saving with the toggle off sends a zero rate.
        var feeRate = 0m;
        if (ChargeServiceFee && !MoneyInput.TryParseRate(ServiceFeePercentText, out feeRate, out var reason))
        {
            ErrorMessage = "Taxa de serviço: " + reason;
            return;
        }

        OperationSettingsResponse? saved = null;
        if (await RunAsync(
            async () => saved = await _api.UpdateOperationAsync(new OperationSettingsRequest((int)sla, ShowTableValues, KitchenNotice.Value, feeRate)),
            success: true) && saved is not null)
        {
            SlaInput = saved.ProductionSlaMinutes;
            ShowTableValues = saved.ShowTableValues;
            // Keeps the current choice if the server answers with a code that none of the options
            // carry.
            KitchenNotice = KitchenNoticeOptions.FirstOrDefault(o => o.Value == saved.KitchenNotice) ?? KitchenNotice;
            ApplyServiceFee(saved.ServiceFeeRate);
            // Runs after the fields take the saved values, so the callback sees the same settings
            // this page now shows.
            _onChanged(saved);
            InfoMessage = $"Operação de {UnitName} atualizada: meta de preparo {saved.ProductionSlaMinutes} min, "
                + (saved.ShowTableValues ? "valores visíveis nas mesas, " : "valores ocultos nas mesas, ")
                + "cozinha avisada por " + KitchenNotice.Label.ToLowerInvariant() + ", "
                + (saved.ServiceFeeRate > 0m
                    ? $"taxa de serviço de {Labels.Percent(saved.ServiceFeeRate)} nas novas contas."
                    : "novas contas sem taxa de serviço.")
                + " Outros terminais aplicam ao entrar de novo.";
        }
    }
}

/// How the kitchen is told about a fresh comanda, kept separate from the viewmodel so the combo renders
/// the label while the stored value stays the server's code.
public sealed record KitchenNoticeOption(string Value, string Label, string Hint)
{
    /// <summary>
    /// The combo box shows this text, while Value keeps the server's code.
    /// </summary>
    public override string ToString() => Label;
}

public sealed class UnitRowViewModel
{
    public UnitRowViewModel(UnitResponse unit, bool isCurrent)
    {
        // Marks the unit the user is working in with a suffix on its name.
        Name = isCurrent ? $"{unit.Name} (esta unidade)" : unit.Name;
        // The " · inativa" suffix is added only for inactive units.
        DetailsText = $"{unit.Slug} · {unit.Timezone} · {unit.Currency} · serviço {Labels.Percent(unit.ServiceFeeRate)}"
            + (unit.Active ? string.Empty : " · inativa");
    }

    public string Name { get; }
    public string DetailsText { get; }
}
