/*
 * Builds the view models behind unit management: read-only unit rows, a per-unit operation editor,
 * and editors for stock, payment settings and couvert. UnitOperationViewModel copies a
 * UnitRowViewModel snapshot into its editable fields. It also creates the details,
 * payment-settings and couvert editors, which share its backend and establishment id. Its save
 * commands check the inputs, send a draft through IManagementBackend and report the result in
 * Notice; the operation save then calls the supplied refresh delegate. Service-fee percentages are
 * formatted and parsed with the pt-BR culture, so the comma is the decimal separator.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Solretor.Desktop.Models;
using Solretor.Desktop.Services;

namespace Solretor.Desktop.ViewModels.Management;

/// <summary>
/// Immutable snapshot of one ManagementUnit, with every value copied when the row is built. A
/// change to the unit needs a new row.
/// </summary>
public sealed class UnitRowViewModel(IManagementBackend backend, ManagementUnit unit)
{
    public Guid Id { get; } = unit.Id;
    public Guid EstablishmentId { get; } = unit.EstablishmentId;
    public string Name { get; } = unit.Name;
    public bool Active { get; } = unit.Active;
    public decimal? SlaMinutes { get; } = unit.SlaMinutes;
    public bool ShowTableValuesInApp { get; } = unit.ShowTableValuesInApp;
    public bool ChargeServiceFee { get; } = unit.ChargeServiceFee;
    public bool RequiresCouvert { get; } = unit.RequiresCouvert;
    public decimal ServiceFeePercent { get; } = unit.ServiceFeePercent;
    /// <summary>
    /// Formatted for display and as the editor's starting text, with at most two decimals and a
    /// pt-BR comma. For example, 12.5 becomes "12,5" and 10 becomes "10". SaveCommand parses the
    /// text back with the same culture.
    /// </summary>
    public string ServiceFeePercentText { get; } = unit.ServiceFeePercent.ToString("0.##", CultureInfo.GetCultureInfo("pt-BR"));
    public int? KitchenNoticeMinimumMinutes { get; } = unit.KitchenNoticeMinimumMinutes;
    public string DetailsText { get; } = UnitCreationText.DetailsText(unit);
}

public sealed class UnitOperationViewModel : ObservableObject
{
    internal UnitOperationViewModel(IManagementBackend backend, Guid establishmentId, UnitRowViewModel unit, Func<Task> refreshAsync)
    {
        Id = unit.Id; EstablishmentId = establishmentId; UnitName = unit.Name; Active = unit.Active;
        slaInput = unit.SlaMinutes;
        showTableValues = unit.ShowTableValuesInApp;
        chargeServiceFee = unit.ChargeServiceFee;
        requiresCouvert = unit.RequiresCouvert;
        serviceFeePercentText = unit.ServiceFeePercentText;
        // NoticeOptions is filled by its initializer before this body runs. Single requires
        // exactly one option whose Minutes equals the unit's value, so null matches "Sem prazo". A
        // value with no option, such as 45, throws InvalidOperationException and the view model is
        // not created.
        kitchenNotice = NoticeOptions.Single(option => option.Minutes == unit.KitchenNoticeMinimumMinutes);
        // The checks run in order and stop at the first failure, leaving it in Notice without
        // calling the backend. The SLA must be set. A blank fee is treated as 0, and otherwise the
        // fee is parsed as pt-BR, so "12,5" becomes 12.5.
        SaveCommand = new AsyncRelayCommand(async () =>
        {
            if (slaInput is null)
            {
                Notice = "Informe o SLA em minutos.";
                return;
            }
            if (!decimal.TryParse(string.IsNullOrWhiteSpace(ServiceFeePercentText) ? "0" : ServiceFeePercentText, NumberStyles.Number, CultureInfo.GetCultureInfo("pt-BR"), out var tax))
            {
                Notice = "Informe a taxa de serviço em número.";
                return;
            }
            // Notice is set only after the backend call completes, and the refresh runs after it.
            // If the call throws, neither the message nor the refresh happens.
            await backend.SaveManagementUnitOperationAsync(new ManagementUnitOperationDraft(Id, EstablishmentId, slaInput, ShowTableValues, ChargeServiceFee, tax, KitchenNotice.Minutes), CancellationToken.None);
            Notice = "Operação da unidade atualizada.";
            await refreshAsync();
        });
        // Sends the current first and last inputs as they stand, with no null or order check.
        // Unlike SaveCommand, it does not call the refresh delegate.
        SaveComandaRangeCommand = new AsyncRelayCommand(async () => { await backend.SaveComandaRangeAsync(new ManagementComandaRange(Id, ComandaFirstInput, ComandaLastInput), CancellationToken.None); Notice = "Faixa de comandas salva."; });
        // Units is already created by its initializer, so Details receives this same collection
        // instance, even though it is still empty here.
        Details = new UnitDetailsViewModel(backend, unit, Units, refreshAsync);
        PaymentSettings = new PaymentSettingsEditorViewModel(backend, EstablishmentId);
        // The couvert editor is the only child that also gets the unit id. The payment editor
        // works at establishment level.
        Couvert = new CouvertEditorViewModel(backend, EstablishmentId, Id);
    }
    public Guid Id { get; }
    public Guid EstablishmentId { get; }
    public string UnitName { get; }
    public bool Active { get; }
    public UnitDetailsViewModel Details { get; }
    public ObservableCollection<UnitRowViewModel> Units { get; } = [];
    public IAsyncRelayCommand SaveCommand { get; }
    public IAsyncRelayCommand SaveComandaRangeCommand { get; }
    /// <summary>
    /// A null Minutes stands for "no deadline". The list order is the order shown to the user, and
    /// the constructor's Single lookup relies on each Minutes value appearing once.
    /// </summary>
    public IReadOnlyList<KitchenNoticeOption> NoticeOptions { get; } = [new(null, "Sem prazo"), new(15, "15 minutos"), new(30, "30 minutos"), new(60, "60 minutos"), new(90, "90 minutos"), new(120, "120 minutos")];
    public string? KitchenNoticeHint => "A cozinha usa este prazo para sugerir a rota de preparo. A regra avançada de incompatibilidades pode sobrescrevê-lo ao gerar o preparo do pedido.";
    public PaymentSettingsEditorViewModel PaymentSettings { get; }
    public CouvertEditorViewModel Couvert { get; }
    /// <summary>
    /// Only the save commands write to Notice, which is the user-facing result or validation
    /// message of the last save attempt.
    /// </summary>
    public string? Notice { get => notice; private set => SetProperty(ref notice, value); }
    public decimal? SlaInput { get => slaInput; set => SetProperty(ref slaInput, value); }
    public bool ShowTableValues { get => showTableValues; set => SetProperty(ref showTableValues, value); }
    public bool ChargeServiceFee { get => chargeServiceFee; set => SetProperty(ref chargeServiceFee, value); }
    public bool RequiresCouvert { get => requiresCouvert; set => SetProperty(ref requiresCouvert, value); }
    public string? ServiceFeePercentText { get => serviceFeePercentText; set => SetProperty(ref serviceFeePercentText, value); }
    public decimal? ComandaFirstInput { get => comandaFirstInput; set => SetProperty(ref comandaFirstInput, value); }
    public decimal? ComandaLastInput { get => comandaLastInput; set => SetProperty(ref comandaLastInput, value); }
    /// <summary>
    /// Holds one of the NoticeOptions instances, and SaveCommand sends its Minutes.
    /// </summary>
    public KitchenNoticeOption KitchenNotice { get => kitchenNotice; set => SetProperty(ref kitchenNotice, value); }
    private string? notice;
    private decimal? slaInput;
    private bool showTableValues;
    private bool chargeServiceFee;
    private bool requiresCouvert;
    private string? serviceFeePercentText;
    private decimal? comandaFirstInput;
    private decimal? comandaLastInput;
    private KitchenNoticeOption kitchenNotice;
}
/// <summary>
/// Minutes is null for the "Sem prazo" option. As a record, the option compares by value.
/// </summary>
public sealed record KitchenNoticeOption(int? Minutes, string Label);
/// <summary>
/// IsEntry marks an action that adds stock, and a movement row shows every other action as an
/// outflow.
/// </summary>
public sealed record StockActionOption(StockMovementKindInput Kind, string Label, bool IsEntry);
public sealed record UnitOption(string Label);
public sealed partial class StockViewModel : ObservableObject
{
    /// <summary>
    /// refreshAsync is optional, so a stock editor can be built without a way to reload the parent
    /// screen.
    /// </summary>
    internal StockViewModel(IManagementBackend backend, Guid establishmentId, ManagementUnit owner, IEnumerable<ManagementIngredient> ingredients, Func<Task>? refreshAsync = null)
    {
        this.backend = backend; EstablishmentId = establishmentId; Id = owner.Id; OwnerName = owner.Name; this.refreshAsync = refreshAsync;
        Ingredients = new(CreateRows(ingredients));
        // The two loss options share one movement kind and differ only by Label. Entry is the only
        // option with IsEntry set.
        ActionOptions = [
            new(StockMovementKindInput.Entry, "Entrada", true),
            new(StockMovementKindInput.Count, "Contagem", false),
            new(StockMovementKindInput.WastePreparationOrInventoryLoss, "Perda de preparo", false),
            new(StockMovementKindInput.WastePreparationOrInventoryLoss, "Perda de inventário", false),
            new(StockMovementKindInput.AdministrativeAdjustmentOrCount, "Ajuste administrativo", false),
        ];
        SaveCommand = new AsyncRelayCommand(SaveAsync);
        SaveIngredientCommand = new AsyncRelayCommand(SaveIngredientAsync);
        // Clearing the selection through SelectIngredient puts the ingredient form in
        // new-ingredient mode instead of editing an existing row.
        NewIngredientCommand = new RelayCommand(() => SelectIngredient(null));
    }
    public Guid Id { get; }
    public Guid EstablishmentId { get; }
    public string? OwnerName { get; }
    public IReadOnlyList<StockActionOption> ActionOptions { get; }
    public ObservableCollection<StockRowViewModel> Ingredients { get; }
    public string? QuantityLabel { get => quantityLabel; private set => SetProperty(ref quantityLabel, value); }
    public string? SelectedUnitLabel { get => selectedUnitLabel; private set => SetProperty(ref selectedUnitLabel, value); }
    public string? QuantityText { get => quantityText; set => SetProperty(ref quantityText, value); }
    public bool IsEntry { get => isEntry; private set => SetProperty(ref isEntry, value); }
    public string? CostText { get => costText; set => SetProperty(ref costText, value); }
    public bool IsMinimum { get => isMinimum; private set => SetProperty(ref isMinimum, value); }
    public string? ReasonLabel { get => reasonLabel; private set => SetProperty(ref reasonLabel, value); }
    public string? ReasonText { get => reasonText; set => SetProperty(ref reasonText, value); }
    public bool IsCount { get => isCount; private set => SetProperty(ref isCount, value); }
    public string? ApplyText { get => applyText; private set => SetProperty(ref applyText, value); }
    public ObservableCollection<StockMovementRowViewModel> Movements { get; } = [];
    public AsyncRelayCommand SaveCommand { get; }
    public IAsyncRelayCommand SaveIngredientCommand { get; }
    public IRelayCommand NewIngredientCommand { get; }
    /// <summary>
    /// The setter goes through SelectIngredient rather than SetProperty, so choosing a row in the
    /// view runs the same path as the new-ingredient command.
    /// </summary>
    public StockRowViewModel? SelectedIngredient { get => selected; set => SelectIngredient(value); }
    public string? IngredientFormTitle { get; private set; } = "Novo";
    public string? IngredientName { get => ingredientName; set => SetProperty(ref ingredientName, value); }
    /// <summary>
    /// Exposes the backing field, which starts as an empty list.
    /// </summary>
    public IReadOnlyList<UnitOption> Units => units;
    public UnitOption? SelectedUnit { get => selectedUnit; set => SetProperty(ref selectedUnit, value); }
    public bool IngredientActive { get => ingredientActive; set => SetProperty(ref ingredientActive, value); }
    private readonly IManagementBackend backend;
    private readonly Func<Task>? refreshAsync;
    private IReadOnlyList<UnitOption> units = [];
    private StockRowViewModel? selected;
    private string? ingredientName;
    private UnitOption? selectedUnit;
    private bool ingredientActive;
    private string? quantityLabel;
    private string? selectedUnitLabel;
    private string? quantityText;
    private bool isEntry;
    private string? costText;
    private bool isMinimum;
    private string? reasonLabel;
    private string? reasonText;
    private bool isCount;
    private string? applyText;
}
public sealed partial class StockRowViewModel(IManagementBackend backend, Guid establishmentId, string establishmentOwnerName, ManagementIngredient ingredient) : ObservableObject
{
    public Guid Id { get; } = ingredient.Id;
    public string Name { get; } = ingredient.Name;
    public bool Active { get; } = ingredient.Active;
    /// <summary>
    /// Null until a value is assigned inside this class.
    /// </summary>
    public IngredientBalancesSnapshot? Balances { get; private set; }
}
/// <summary>
/// One display row for a stock movement, built from the chosen action option and an optional
/// reason.
/// </summary>
public sealed class StockMovementRowViewModel(ManagementIngredient ingredient, IngredientBalancesSnapshot balances, StockActionOption action, string? reason) : ObservableObject
{
    public string? QuantityText { get; init; }
    public bool IsOutflow { get; } = !action.IsEntry;
    /// <summary>
    /// Entry shows "Entrada" and Count shows "Contagem". Any other kind depends on IsEntry: "Saída"
    /// for an outflow, or "-" if the option is marked as an entry.
    /// </summary>
    public string KindText { get; } = action.Kind switch { StockMovementKindInput.Entry => "Entrada", StockMovementKindInput.Count => "Contagem", _ => action.IsEntry ? "-" : "Saída", };
    /// <summary>
    /// A null reason falls back to fixed text, so the details column is never empty. An empty
    /// string is kept as it is.
    /// </summary>
    public string DetailsText { get; } = reason ?? "Sem motivo informado";
}
/// <summary>
/// Editable copy of a unit row. Its setters raise change notifications, but in the code shown they
/// only update this object.
/// </summary>
public sealed class UnitDetailsViewModel : ObservableObject
{
    internal UnitDetailsViewModel(IManagementBackend backend, UnitRowViewModel unit, ObservableCollection<UnitRowViewModel> siblingUnits, Func<Task> refreshAsync)
    {
        // Each field is copied once here, so later edits do not flow back into the
        // UnitRowViewModel.
        Id = unit.Id; EstablishmentId = unit.EstablishmentId; Name = unit.Name; Active = unit.Active; SlaMinutes = unit.SlaMinutes;
        ShowTableValuesInApp = unit.ShowTableValuesInApp; ChargeServiceFee = unit.ChargeServiceFee; RequiresCouvert = unit.RequiresCouvert;
        ServiceFeePercent = unit.ServiceFeePercent; KitchenNoticeMinimumMinutes = unit.KitchenNoticeMinimumMinutes;
    }
    public Guid Id { get; }
    public Guid EstablishmentId { get; }
    public string? Name { get => name; set => SetProperty(ref name, value); }
    public bool Active { get => active; set => SetProperty(ref active, value); }
    public decimal? SlaMinutes { get => slaMinutes; set => SetProperty(ref slaMinutes, value); }
    public bool ShowTableValuesInApp { get => showTableValuesInApp; set => SetProperty(ref showTableValuesInApp, value); }
    public bool? ChargeServiceFee { get => chargeServiceFee; set => SetProperty(ref chargeServiceFee, value); }
    public bool RequiresCouvert { get => requiresCouvert; set => SetProperty(ref requiresCouvert, value); }
    public decimal ServiceFeePercent { get => serviceFeePercent; set => SetProperty(ref serviceFeePercent, value); }
    public int? KitchenNoticeMinimumMinutes { get => kitchenNoticeMinimumMinutes; set => SetProperty(ref kitchenNoticeMinimumMinutes, value); }
    private string? name;
    private bool active;
    private decimal? slaMinutes;
    private bool showTableValuesInApp;
    private bool? chargeServiceFee;
    private bool requiresCouvert;
    private decimal serviceFeePercent;
    private int? kitchenNoticeMinimumMinutes;
}
public sealed partial class PaymentSettingsEditorViewModel : ObservableObject
{
    /// <summary>
    /// Establishment-level payment editor. SaveCommand runs SaveAsync, and the three status texts
    /// can be set only from inside this class.
    /// </summary>
    internal PaymentSettingsEditorViewModel(IManagementBackend backend, Guid establishmentId)
    {
        this.backend = backend; EstablishmentId = establishmentId;
        SaveCommand = new AsyncRelayCommand(SaveAsync);
    }
    public Guid EstablishmentId { get; }
    public IAsyncRelayCommand SaveCommand { get; }
    public string? PixKey { get => pixKey; set => SetProperty(ref pixKey, value); }
    public string? MerchantName { get => merchantName; set => SetProperty(ref merchantName, value); }
    public string? MerchantCity { get => merchantCity; set => SetProperty(ref merchantCity, value); }
    public string? PixStatusText { get => pixStatusText; private set => SetProperty(ref pixStatusText, value); }
    public string? BankStatusText { get => bankStatusText; private set => SetProperty(ref bankStatusText, value); }
    public string? TerminalStatusText { get => terminalStatusText; private set => SetProperty(ref terminalStatusText, value); }
    private readonly IManagementBackend backend;
    private string? pixKey;
    private string? merchantName;
    private string? merchantCity;
    private string? pixStatusText;
    private string? bankStatusText;
    private string? terminalStatusText;
}
public sealed partial class CouvertEditorViewModel : ObservableObject
{
    /// <summary>
    /// unitId is kept privately next to the establishment id, so the couvert settings this editor
    /// saves belong to a single unit.
    /// </summary>
    internal CouvertEditorViewModel(IManagementBackend backend, Guid establishmentId, Guid unitId)
    {
        this.backend = backend; EstablishmentId = establishmentId; this.unitId = unitId;
        SaveCommand = new AsyncRelayCommand(SaveAsync);
    }
    public Guid EstablishmentId { get; }
    public string? TodayText { get => todayText; private set => SetProperty(ref todayText, value); }
    public IAsyncRelayCommand SaveCommand { get; }
    /// <summary>
    /// Private setter: whether the couvert can be managed is decided inside this class, not by the
    /// view.
    /// </summary>
    public bool CanManage { get => canManage; private set => SetProperty(ref canManage, value); }
    public bool Enabled { get => enabled; set => SetProperty(ref enabled, value); }
    public string? AmountText { get => amountText; set => SetProperty(ref amountText, value); }
    public string? StartsAtText { get => startsAtText; set => SetProperty(ref startsAtText, value); }
    public string? EndsAtText { get => endsAtText; set => SetProperty(ref endsAtText, value); }
    public ObservableCollection<CouvertAreaViewModel> Areas { get; } = [];
    private readonly IManagementBackend backend;
    private readonly Guid unitId;
    private string? todayText;
    private bool canManage;
    private bool enabled;
    private string? amountText;
    private string? startsAtText;
    private string? endsAtText;
}
/// <summary>
/// Couvert flag for one named area. IsCharged stays editable so that each area can be toggled in
/// the editor.
/// </summary>
public sealed class CouvertAreaViewModel(string name, bool isCharged) : ObservableObject
{
    public string Name { get; } = name;
    public bool IsCharged { get => isCharged; set => SetProperty(ref isCharged, value); }
    /// <summary>
    /// Seeded from the constructor parameter. In member bodies the name resolves to this field, so
    /// the property reads and writes it and raises PropertyChanged.
    /// </summary>
    private bool isCharged = isCharged;
}
