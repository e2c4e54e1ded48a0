/*
 * Runs the cashier screen for one service session's bill. It loads the session and bill from the
 * server and mirrors the bill into observable lines, adjustments, payments and split parts. Each
 * cashier action (pre-bill, service fee, cover charge, adjustments, splits, payments, Pix or
 * terminal charges, refunds, closing, reopening) goes back to the API, and every bill the server
 * returns passes through ApplyBill. ApplyBill rebuilds the collections but keeps the selected
 * part, the per-person item ticks and the amount field when they still apply. Initial load, F5,
 * resync and relevant realtime events all reload through one RefreshCoalescer wrapping
 * RefreshCoreAsync. Payments, refunds and charge starts or confirmations run through
 * RunIdempotentAsync, and a definite failure requests a refresh because another station may have
 * changed the bill.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Solretor.Contracts;
using Solretor.Desktop.Services;

namespace Solretor.Desktop.ViewModels;

public sealed partial class BillViewModel : ViewModelBase, IPageViewModel, IRealtimeAware, IComandaScanTarget
{
    private readonly ApiClient _api;
    private readonly INavigator _navigator;
    /// <summary>
    /// Single refresh gate: every reload path calls RequestAsync on it instead of calling
    /// RefreshCoreAsync directly.
    /// </summary>
    private readonly RefreshCoalescer _refresh;
    /// <summary>
    /// Id of the open cash shift this station posts payments and charges to. It is null when no
    /// shift is open or the lookup failed, and is then sent as null.
    /// </summary>
    private Guid? _cashSessionId;

    /// <summary>
    /// Error code matched in OnApiError to show BillOutdatedMessage and set IsOutdated.
    /// </summary>
    public const string BillOutdatedCode = "bill_outdated";
    public const string BillOutdatedMessage =
        "Itens foram lançados ou cancelados depois da pré-conta: atualize a conta (F5) antes de fechar.";
    /// <summary>
    /// Set only after a successful category load, so a failed load is retried on the next refresh.
    /// _paymentSettings likewise stays null until loaded, which retries it and hides the Pix QR and
    /// terminal options.
    /// </summary>
    private bool _categoriesLoaded;
    private PaymentSettingsResponse? _paymentSettings;

    /// <summary>
    /// One IdempotentAction per kind of retryable call. Each is handed to RunIdempotentAsync with
    /// its id and request, and its IsUnconfirmed flag tells the callers whether a failure left the
    /// outcome unknown.
    /// </summary>
    private readonly IdempotentAction<(Guid, RegisterPaymentRequest)> _payment = new();
    private readonly IdempotentAction<(Guid, RefundRequest)> _refund = new();
    private readonly IdempotentAction<(Guid, StartChargeRequest)> _charge = new();
    private readonly IdempotentAction<Guid> _confirmCharge = new();

    /// <summary>
    /// Permissions are read once from the user context here. The built-in method list is a fallback
    /// that LoadCategoriesAsync replaces with the server's active categories. Text inputs start
    /// empty rather than null, and the split defaults to two equal shares and two people. The
    /// amount split starts with two parts, and the fee field shows 10 until a bill with a non-zero
    /// rate arrives.
    /// </summary>
    public BillViewModel(ApiClient api, UserContext context, INavigator navigator, Guid sessionId)
    {
        _api = api;
        _navigator = navigator;
        SessionId = sessionId;
        _refresh = new RefreshCoalescer(RefreshCoreAsync);
        CanDiscount = context.Can("bill.discount");
        CanChangeServiceFee = context.Can("bill.generate");
        CanRefund = context.Can("payment.refund");
        CanReopen = context.Can("service.reopen");
        Methods =
        [
            new PaymentMethodOption("CASH", "Dinheiro"),
            new PaymentMethodOption("DEBIT", "Débito"),
            new PaymentMethodOption("CREDIT", "Crédito"),
            new PaymentMethodOption("PIX", "Pix"),
            new PaymentMethodOption("VOUCHER", "Vale"),
            new PaymentMethodOption("COURTESY", "Cortesia"),
        ];
        // CASH comes first, so cash is preselected until categories load and reselect.
        SelectedMethod = Methods[0];
        AmountText = string.Empty;
        TenderedText = string.Empty;
        ReferenceText = string.Empty;
        ReasonText = string.Empty;
        AuthorizationText = string.Empty;
        NsuText = string.Empty;
        // The first brand option is the "not informed" entry, whose code is null.
        SelectedCardBrand = CardBrandOptions[0];
        SplitMode = "EQUAL";
        SplitSharesInput = 2;
        PeopleCountInput = 2;
        AdjustmentAmountText = string.Empty;
        AdjustmentRateText = string.Empty;
        AdjustmentReason = string.Empty;
        IsDiscount = true;
        BillServiceFeePercentText = "10";
        ServiceFeeReason = string.Empty;
        RefundAmountText = string.Empty;
        RefundReason = string.Empty;
        ReopenReason = string.Empty;
        AmountParts.Add(new AmountPartInputViewModel("Parte 1", RemoveAmountPart));
        AmountParts.Add(new AmountPartInputViewModel("Parte 2", RemoveAmountPart));
    }

    public string Title => Session is null ? "Conta" : $"Conta — Atendimento #{Session.Code}";
    public Guid SessionId { get; }
    public bool CanDiscount { get; }
    public bool CanRefund { get; }
    public bool CanReopen { get; }
    public Task PendingRefresh => _refresh.Current;

    /// <summary>
    /// Setting Session raises the header texts listed here. The reopen command is refreshed
    /// separately in OnSessionChanged.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Title), nameof(TablesText), nameof(SessionStatusText), nameof(IsReopenAvailable), nameof(WaiterText))]
    private SessionResponse? _session;

    /// <summary>
    /// Bill drives nearly every total, flag and command on the screen, so replacing it raises all
    /// of them. ConfirmCharge and CancelCharge are not listed because they follow ActiveCharge,
    /// which ApplyCharges sets.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasBill), nameof(HasNoBill), nameof(IsOpen), nameof(BillStatusText), nameof(SubtotalText), nameof(ItemDiscountText), nameof(BillDiscountText), nameof(SurchargeText), nameof(ServiceFeeLabel), nameof(ServiceFeeText), nameof(TotalText), nameof(PaidText), nameof(RefundedText), nameof(BalanceText), nameof(IsSettled), nameof(GenerateButtonText), nameof(HasItemDiscount), nameof(HasBillDiscount), nameof(HasSurcharge), nameof(HasRefunds), nameof(WaiterText), nameof(HasCouvert), nameof(CouvertLabel), nameof(CouvertText), nameof(CouvertDetailText), nameof(CouvertAttractionText), nameof(CouvertPeopleInput), nameof(CouvertExemptInput), nameof(IsCouvertWaived), nameof(CouvertUnitText), nameof(IsServiceFeeEditable), nameof(IsServiceFeeLocked))]
    [NotifyCanExecuteChangedFor(nameof(CloseBillCommand), nameof(RegisterPaymentCommand), nameof(ApplySplitCommand), nameof(ApplyAdjustmentCommand), nameof(SaveCouvertCommand), nameof(WaiveCouvertCommand), nameof(ApplyServiceFeeCommand), nameof(ShowPixQrCommand), nameof(ChargeTerminalCommand))]
    private BillResponse? _bill;

    [ObservableProperty]
    private bool _isLoaded;

    public bool HasBill => Bill is not null;
    /// <summary>
    /// Separates "loaded, no pre-bill yet" from "still loading", since Bill is null in both.
    /// </summary>
    public bool HasNoBill => IsLoaded && Bill is null;
    public bool IsOpen => Bill?.Status == "OPEN";
    /// <summary>
    /// Settled only means a zero balance; CanCloseBill also requires OPEN.
    /// </summary>
    public bool IsSettled => Bill is not null && Bill.BalanceCents == 0;
    /// <summary>
    /// Example: tables with codes 3 and 4 give "Mesas 3, 4", and one table gives "Mesa 3". A table
    /// without a code falls back to its label, then to "?". A null or empty table list shows "Sem
    /// mesa".
    /// </summary>
    public string TablesText =>
        Session is null
            ? "—"
            : Session is { Tables: { Count: > 0 } tables }
                ? (tables.Count == 1 ? "Mesa " : "Mesas ") + string.Join(", ", tables.Select(t => t.Code ?? t.Label ?? "?"))
                : "Sem mesa";
    public string SessionStatusText => Labels.SessionStatus(Session?.Status);
    /// <summary>
    /// The waiter name on the bill wins over the one on the session.
    /// </summary>
    public string WaiterText => "Garçom: " + (Bill?.WaiterName ?? Session?.WaiterName ?? "—");
    public string BillStatusText => Labels.BillStatus(Bill?.Status);
    public string GenerateButtonText => HasBill ? "Atualizar pré-conta (F5)" : "Gerar pré-conta (F5)";
    public string SubtotalText => Money.Format(Bill?.SubtotalCents);
    public bool HasItemDiscount => Bill is not null && Bill.ItemDiscountCents != 0;
    public string ItemDiscountText => "- " + Money.Format(Bill?.ItemDiscountCents);
    public bool HasBillDiscount => Bill is not null && Bill.BillDiscountCents != 0;
    public string BillDiscountText => "- " + Money.Format(Bill?.BillDiscountCents);
    public bool HasSurcharge => Bill is not null && Bill.SurchargeCents != 0;
    public string SurchargeText => "+ " + Money.Format(Bill?.SurchargeCents);
    /// <summary>
    /// A zero rate reads as "not charged" instead of showing a percentage.
    /// </summary>
    public string ServiceFeeLabel => Bill is null
        ? "Serviço"
        : Bill.ServiceFeeRate == 0m ? "Serviço (não cobrado)" : "Serviço (" + Labels.Percent(Bill.ServiceFeeRate) + ")";
    public string ServiceFeeText => Money.Format(Bill?.ServiceFeeCents);

    /// <summary>Comanda lida no leitor: seleciona a parte dela nesta conta ou abre a conta em que ela está.</summary>
    public async Task OnComandaScannedAsync(int number)
    {
        // Only OPEN tabs of the loaded session count; a closed tab with the same card number falls
        // through to the server lookup.
        var tab = Session?.Tabs?.FirstOrDefault(t => t.CardNumber == number && t.Status == "OPEN");
        if (tab is null)
        {
            // The card is not in this session, so the server is asked which session uses it and
            // that bill is opened. The "comanda_not_in_use" code becomes a message here; other
            // errors are left to RunAsync.
            await RunAsync(async () =>
            {
                try
                {
                    var comanda = await _api.GetComandaAsync(number);
                    _navigator.OpenBill(comanda.ServiceSessionId);
                }
                catch (ApiException ex) when (ex.Code == "comanda_not_in_use")
                {
                    ErrorMessage = $"A comanda {number} não está em uso.";
                }
            });
            return;
        }
        // Session and Tabs are non-null here because a tab was found in them. With more than one
        // open tab and no part yet bound to a tab, the bill is split by tab first so the scanned
        // card maps to its own part. This is skipped when the split command cannot run, such as on
        // a bill that is not OPEN.
        if (Session!.Tabs!.Count(t => t.Status == "OPEN") > 1
            && !Parts.Any(p => p.TabId is not null)
            && ApplySplitCommand.CanExecute(null))
        {
            SplitMode = "BY_TAB";
            await ApplySplitCommand.ExecuteAsync(null);
        }
        // When no part matches (single tab, no split, or a split by another mode), the payment
        // target stays the whole bill.
        var part = Parts.FirstOrDefault(p => p.TabId == tab.Id);
        if (part is not null)
        {
            // A settled part is not selected. If that clears a selection, OnSelectedPartChanged
            // refills the amount with the bill balance.
            SelectedPart = part.Settled ? null : part;
            InfoMessage = part.Settled
                ? $"A comanda {number} já está paga."
                : $"Comanda {number}: {part.Label}.";
        }
        else
        {
            InfoMessage = $"Comanda {number}: esta conta.";
        }
    }

    public bool CanChangeServiceFee { get; }
    /// <summary>
    /// The fee is editable only on an OPEN bill with no payment other than voided ones and no
    /// pending charge. Missing payment or charge lists count as empty.
    /// </summary>
    public bool IsServiceFeeEditable =>
        IsOpen && (Bill?.Payments?.Any(p => p.Status != "VOIDED") != true)
        && (Bill?.Charges?.Any(c => c.Status == "PENDING") != true);
    /// <summary>
    /// Covers the open-but-not-editable case so the view can say why; a bill that is not OPEN is
    /// neither editable nor locked.
    /// </summary>
    public bool IsServiceFeeLocked => IsOpen && !IsServiceFeeEditable;

    /// <summary>
    /// ApplyBill resets this and the percent text only when the server's rate changes, so cashier
    /// edits survive unrelated refreshes.
    /// </summary>
    [ObservableProperty]
    private bool _chargeServiceFeeOnBill;

    [ObservableProperty]
    private string? _billServiceFeePercentText;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ApplyServiceFeeCommand))]
    private string? _serviceFeeReason;

    /// <summary>
    /// A non-blank reason is required, and it is sent trimmed.
    /// </summary>
    private bool CanApplyServiceFee() => IsServiceFeeEditable && !string.IsNullOrWhiteSpace(ServiceFeeReason);

    [RelayCommand(CanExecute = nameof(CanApplyServiceFee))]
    private async Task ApplyServiceFeeAsync()
    {
        var bill = Bill;
        if (bill is null)
        {
            return;
        }
        // The rate stays 0 when the fee checkbox is off, so the request removes the fee. The
        // percent text is parsed only when the fee is charged.
        decimal rate = 0m;
        if (ChargeServiceFeeOnBill && !MoneyInput.TryParseRate(BillServiceFeePercentText, out rate, out var error))
        {
            ErrorMessage = "Taxa de serviço: " + error;
            return;
        }
        if (await RunAsync(async () =>
        {
            var updated = await _api.SetServiceFeeAsync(bill.Id, new ServiceFeeRequest(rate, ServiceFeeReason!.Trim()));
            ApplyBill(updated);
        }))
        {
            // ServiceFeeText already reads the updated Bill here, because ApplyBill ran inside the
            // successful call.
            InfoMessage = rate == 0m
                ? "Taxa de serviço retirada desta conta."
                : $"Taxa de serviço desta conta: {Labels.Percent(rate)} ({ServiceFeeText}).";
            // Clearing the reason disables the command until a new reason is typed.
            ServiceFeeReason = string.Empty;
        }
    }

    /// <summary>
    /// The cover section shows only when the bill names an attraction.
    /// </summary>
    public bool HasCouvert => Bill?.CouvertAttraction is not null;
    public string CouvertAttractionText => Bill?.CouvertAttraction ?? "—";
    /// <summary>
    /// Example: 5 people with 1 exempt on a non-waived charge label as "4 × unit price".
    /// </summary>
    public string CouvertLabel => Bill is { CouvertWaived: false }
        ? $"Couvert artístico ({Bill.CouvertPeople - Bill.CouvertExemptPeople} × {Money.Format(Bill.CouvertUnitCents)})"
        : "Couvert artístico";
    public string CouvertText => Money.Format(Bill?.CouvertCents);
    public string CouvertUnitText => Money.Format(Bill?.CouvertUnitCents);
    /// <summary>
    /// Waived overrides the counts; exemptions are listed only when there is at least one.
    /// </summary>
    public string CouvertDetailText => Bill is null ? "—"
        : Bill.CouvertWaived ? "Isento: cortesia da casa."
        : Bill.CouvertExemptPeople > 0
            ? $"{Labels.People(Bill.CouvertPeople)} · {Bill.CouvertExemptPeople} isenta(s) · {Money.Format(Bill.CouvertUnitCents)} por pessoa"
            : $"{Labels.People(Bill.CouvertPeople)} · {Money.Format(Bill.CouvertUnitCents)} por pessoa";

    /// <summary>
    /// ApplyBill refills these inputs from every bill it receives, with 0 and false when there is
    /// no bill.
    /// </summary>
    [ObservableProperty]
    private decimal? _couvertPeopleInput;

    [ObservableProperty]
    private decimal? _couvertExemptInput;

    [ObservableProperty]
    private bool _isCouvertWaived;

    /// <summary>
    /// Only an OPEN bill with a cover charge can be changed.
    /// </summary>
    private bool CanChangeCouvert() => HasCouvert && IsOpen;

    [RelayCommand(CanExecute = nameof(CanChangeCouvert))]
    private async Task SaveCouvertAsync()
    {
        var bill = Bill;
        if (bill is null)
        {
            return;
        }
        // The decimal inputs are cast to int, which truncates, so 3.9 people is sent as 3. A
        // cleared field goes as null, and the reason is fixed text.
        var request = new CouvertChargeRequest(
            (int?)CouvertPeopleInput,
            (int?)CouvertExemptInput,
            IsCouvertWaived,
            "Ajuste do couvert no caixa");
        if (await RunAsync(async () =>
        {
            var updated = await _api.SetCouvertChargeAsync(bill.Id, request);
            ApplyBill(updated);
        }))
        {
            // Reads Bill after ApplyBill, so the message reflects what the server stored rather
            // than the checkbox.
            InfoMessage = Bill is { CouvertWaived: true } ? "Couvert isentado nesta conta." : "Couvert atualizado: " + CouvertText + ".";
        }
    }

    [RelayCommand(CanExecute = nameof(CanChangeCouvert))]
    private Task WaiveCouvertAsync()
    {
        // The flag is set before saving so the request carries the waiver. ApplyBill then reloads
        // the flag from the server's answer.
        IsCouvertWaived = true;
        return SaveCouvertAsync();
    }
    public string TotalText => Money.Format(Bill?.TotalCents);
    public string PaidText => Money.Format(Bill?.PaidCents);
    public bool HasRefunds => Bill is not null && Bill.RefundedCents != 0;
    public string RefundedText => Money.Format(Bill?.RefundedCents);
    public string BalanceText => Money.Format(Bill?.BalanceCents);
    /// <summary>
    /// These three depend on collections, not on Bill, so ApplyBill raises them itself after
    /// refilling.
    /// </summary>
    public bool HasPayments => Payments.Count > 0;
    public bool HasParts => Parts.Count > 0;
    public bool HasAdjustments => Adjustments.Count > 0;
    /// <summary>
    /// ApplyBill clears and refills these collections on every bill update; items are never patched
    /// in place.
    /// </summary>
    public ObservableCollection<BillLineViewModel> Lines { get; } = new();
    public ObservableCollection<FieldItem> Adjustments { get; } = new();
    public ObservableCollection<PaymentRowViewModel> Payments { get; } = new();
    public ObservableCollection<SplitPartViewModel> Parts { get; } = new();
    /// <summary>
    /// The codes are what SplitMode holds and what BuildSplit sends; BuildSplit treats any code it
    /// does not match as BY_TAB.
    /// </summary>
    public IReadOnlyList<SplitModeOption> SplitModes { get; } =
    [
        new SplitModeOption("EQUAL", "Partes iguais"),
        new SplitModeOption("BY_ITEM", "Por item"),
        new SplitModeOption("BY_AMOUNT", "Por valor"),
        new SplitModeOption("BY_TAB", "Por comanda"),
    ];

    /// <summary>
    /// The amount-split inputs belong to this screen only, and ApplyBill does not reset them.
    /// </summary>
    public ObservableCollection<AmountPartInputViewModel> AmountParts { get; } = new();

    /// <summary>
    /// Initial load and resync share the refresh gate with F5 and realtime events.
    /// </summary>
    public Task LoadAsync() => _refresh.RequestAsync();
    public Task ResyncAsync() => _refresh.RequestAsync();

    /// <summary>
    /// Cash shift events only update the shift label and id. Other events reload the screen when
    /// IsRelevant accepts them. Both calls are fire-and-forget, so their errors are handled inside
    /// the called methods.
    /// </summary>
    public void OnRealtimeMessage(RealtimeMessage message)
    {
        // A mudança de caixa não é deste balcão: a tela da conta não deve mudar de conteúdo.
        if (message.EventType?.StartsWith("cash_session.", StringComparison.Ordinal) == true)
        {
            _ = RefreshCashShiftAsync();
        }
        else if (IsRelevant(message))
        {
            _ = _refresh.RequestAsync();
        }
    }

    /// <summary>
    /// Service session events must carry this session's id. Bill events match this session id, the
    /// loaded bill's id, or the serviceSessionId in the payload. A bill event whose payload has no
    /// readable serviceSessionId counts as relevant. All other event types are ignored.
    /// </summary>
    internal bool IsRelevant(RealtimeMessage message)
    {
        // A null event type becomes empty and so matches no prefix.
        var eventType = message.EventType ?? string.Empty;
        if (eventType.StartsWith("service_session.", StringComparison.Ordinal))
        {
            return message.AggregateId == SessionId;
        }
        if (!eventType.StartsWith("bill.", StringComparison.Ordinal))
        {
            return false;
        }
        // Inclui a conta recém-carregada para reconciliar uma resposta perdida.
        return message.AggregateId == SessionId
            || (Bill is not null && message.AggregateId == Bill.Id)
            || ReadGuid(message.Payload, "serviceSessionId") is not { } session || session == SessionId;
    }

    [RelayCommand]
    private Task RefreshAsync() => _refresh.RequestAsync();

    /// <summary>
    /// Starts the shift, categories and settings loads first so they run alongside the session and
    /// bill fetch, then awaits them afterwards. Each helper catches API and unreachable-server
    /// errors itself, so none of them stops the bill from showing.
    /// </summary>
    private async Task RefreshCoreAsync()
    {
        var shiftTask = RefreshCashShiftAsync();
        var categoriesTask = _categoriesLoaded ? Task.CompletedTask : LoadCategoriesAsync();
        var settingsTask = _paymentSettings is null ? LoadPaymentSettingsAsync() : Task.CompletedTask;
        await RunAsync(async () =>
        {
            // Session and bill are fetched together and applied only when both succeed.
            var sessionTask = _api.GetSessionAsync(SessionId);
            var billTask = _api.GetSessionBillAsync(SessionId);
            await Task.WhenAll(sessionTask, billTask);
            Session = sessionTask.Result;
            ApplyBill(billTask.Result);
            // IsLoaded has no dependent notifications, so HasNoBill is raised by hand. The Bill
            // setter may have raised it while IsLoaded was still false, or not at all if Bill did
            // not change.
            IsLoaded = true;
            OnPropertyChanged(nameof(HasNoBill));
        }, false);
        await shiftTask;
        await categoriesTask;
        await settingsTask;
    }

    /// <summary>
    /// On failure the settings stay null, which hides Pix QR and terminal charging. Either way the
    /// dependent texts and commands are re-evaluated, because they read this plain field rather
    /// than an observable property.
    /// </summary>
    private async Task LoadPaymentSettingsAsync()
    {
        try
        {
            _paymentSettings = await _api.GetPaymentSettingsAsync();
        }
        catch (Exception ex) when (ex is ApiException or ServerUnreachableException)
        {
            _paymentSettings = null;
        }
        OnPropertyChanged(nameof(TerminalButtonText));
        ((IRelayCommand)ShowPixQrCommand).NotifyCanExecuteChanged();
        ((IRelayCommand)ChargeTerminalCommand).NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(OffersPixQr));
        OnPropertyChanged(nameof(OffersTerminal));
    }

    /// <summary>Formas de recebimento ativas, vindas do cadastro da administração.</summary>
    private async Task LoadCategoriesAsync()
    {
        try
        {
            // The list is fetched before Methods is cleared, so a failed request leaves the
            // built-in options in place.
            var categories = await _api.GetPaymentCategoriesAsync();
            var selected = SelectedMethod;
            Methods.Clear();
            foreach (var category in categories.Where(c => c.Active))
            {
                Methods.Add(new PaymentMethodOption(category.Method, category.Name, category.Id));
            }
            // Keeps the cashier's choice across reloads: first by category id, then by method code
            // (the path from a built-in option), else the first option. If the server has no
            // active category, Methods ends empty and SelectedMethod null, and payments and charge
            // starts then return without sending.
            SelectedMethod = Methods.FirstOrDefault(m => m.CategoryId is not null && m.CategoryId == selected?.CategoryId)
                ?? Methods.FirstOrDefault(m => m.Code == selected?.Code)
                ?? Methods.FirstOrDefault();
            _categoriesLoaded = true;
        }
        catch (Exception ex) when (ex is ApiException or ServerUnreachableException)
        {
            // Os códigos embarcados continuam como retaguarda: a tela não fica sem forma de pagamento.
        }
    }

    private async Task RefreshCashShiftAsync()
    {
        try
        {
            var shift = await _api.GetCurrentCashSessionAsync();
            // Only an OPEN shift sets the id. A closed or missing shift sends null and shows a
            // note, while a failed lookup also sends null but empties the label, which hides it.
            _cashSessionId = shift?.Status == "OPEN" ? shift.Id : null;
            CashShiftText = shift?.Status == "OPEN"
                ? "Caixa: " + (shift.CashRegisterName ?? "aberto")
                : "Nenhum caixa aberto identificado: o servidor usa o caixa aberto mais antigo da unidade.";
        }
        catch (Exception ex) when (ex is ApiException or ServerUnreachableException)
        {
            _cashSessionId = null;
            CashShiftText = string.Empty;
        }
    }

    /// <summary>Caixa para o qual este posto lança os recebimentos.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasCashShiftText))]
    private string? _cashShiftText;

    public bool HasCashShiftText => !string.IsNullOrEmpty(CashShiftText);

    /// <summary>Liga a convergência quando o servidor recusa por a pré-conta estar atrasada.</summary>
    [ObservableProperty]
    private bool _isOutdated;

    /// <summary>
    /// Only the outdated-bill code is handled here. The flag it sets makes CloseBillAsync skip its
    /// follow-up refresh, and GenerateBillAsync clears it on success.
    /// </summary>
    protected override void OnApiError(ApiException ex)
    {
        if (ex.Code == BillOutdatedCode)
        {
            ErrorMessage = BillOutdatedMessage;
            IsOutdated = true;
        }
    }

    [RelayCommand]
    private async Task GenerateBillAsync()
    {
        // On success the outdated flag is cleared and the session is reloaded, so the header and
        // tabs match the new bill.
        if (await RunAsync(async () =>
        {
            var bill = await _api.GenerateBillAsync(SessionId);
            ApplyBill(bill);
        }))
        {
            IsOutdated = false;
            InfoMessage = "Pré-conta gerada a partir dos itens enviados.";
            await RefreshSessionAsync();
        }
    }

    private async Task RefreshSessionAsync()
    {
        try
        {
            // Errors are swallowed here: the bill is already applied, and the next refresh brings
            // the session.
            Session = await _api.GetSessionAsync(SessionId);
        }
        catch (Exception ex) when (ex is ApiException or ServerUnreachableException)
        {
            // A pré-conta já foi gerada; o painel atualiza no próximo contato.
        }
    }

    /// <summary>Carrega a conta e prepara o rateio para a divisão por item.</summary>
    private void ApplyBill(BillResponse? bill)
    {
        // Everything that must survive the rebuild is captured before Bill is replaced: the
        // selected part's id, the free balance of the old bill, the pending charge id (used to
        // announce its outcome) and, per line id, which people were ticked.
        var previousPart = SelectedPart?.Id;
        var previousFree = HasBill ? FreeBalanceCents(Bill!) : (long?)null;
        var previousCharge = Bill?.Charges?.FirstOrDefault(c => c.Status == "PENDING")?.Id;
        var previousAssignments = Lines.ToDictionary(
            l => l.Id,
            l => l.Assignments.Where(a => a.IsAssigned).Select(a => a.Person).ToHashSet());
        // The fee inputs follow the server only when its rate differs from the current bill's, so
        // a half-typed percentage is not overwritten by a refresh. On the first load the current
        // rate is null, so the inputs are always set. A positive rate becomes the percent text
        // without "%"; zero shows 10 with the fee unchecked.
        if (bill is not null
            && bill.ServiceFeeRate != Bill?.ServiceFeeRate)
        {
            ChargeServiceFeeOnBill = bill.ServiceFeeRate > 0m;
            BillServiceFeePercentText = bill.ServiceFeeRate > 0m
                ? Labels.Percent(bill.ServiceFeeRate).TrimEnd('%')
                : "10";
        }
        // Bill is assigned before the collections are rebuilt, so notifications and command states
        // already see the new bill.
        Bill = bill;
        IsLoaded = true;
        CouvertPeopleInput = bill?.CouvertPeople ?? 0;
        CouvertExemptInput = bill?.CouvertExemptPeople ?? 0;
        IsCouvertWaived = bill?.CouvertWaived ?? false;
        Lines.Clear();
        Adjustments.Clear();
        Payments.Clear();
        Parts.Clear();
        if (bill is not null)
        {
            // Lists the server leaves null are treated as empty.
            foreach (var line in bill.Lines ?? [])
            {
                Lines.Add(new BillLineViewModel(line));
            }
            foreach (var adjustment in bill.Adjustments ?? [])
            {
                var amount = adjustment.Kind == "DISCOUNT"
                    ? "- " + Money.Format(adjustment.AmountCents)
                    : "+ " + Money.Format(adjustment.AmountCents);
                // A percentage adjustment shows its rate in parentheses after the kind; a
                // fixed-amount adjustment shows none.
                var rate = adjustment.Rate is > 0 and var percent ? $" ({Labels.Percent(percent)})" : string.Empty;
                Adjustments.Add(new FieldItem(
                    $"{Labels.AdjustmentKind(adjustment.Kind)}{rate}: {adjustment.Reason}",
                    amount,
                    false));
            }
            // Payments are listed oldest first. The refund callback is passed only when the user
            // may refund and the bill is OPEN.
            foreach (var payment in (bill.Payments ?? []).OrderBy(p => p.CreatedAt))
            {
                Payments.Add(new PaymentRowViewModel(payment, bill.Splits,
                    CanRefund && bill.Status == "OPEN" ? SelectForRefund : null));
            }
            foreach (var part in bill.Splits ?? [])
            {
                // Each part gets the customer name of its tab when the loaded session has that
                // tab; other parts get none.
                Parts.Add(new SplitPartViewModel(part,
                    Session?.Tabs?.FirstOrDefault(t => t.Id == part.TabId)?.CustomerName));
            }
        }
        // New lines first get the current people count, then the old ticks are restored by line id
        // and person. A line id that persists therefore keeps the same people ticked.
        RebuildAssignments();
        foreach (var line in Lines)
        {
            if (previousAssignments.TryGetValue(line.Id, out var people))
            {
                foreach (var assignment in line.Assignments.Where(a => people.Contains(a.Person)))
                {
                    assignment.IsAssigned = true;
                }
            }
        }
        // The previous part is reselected only if it still exists and is unsettled; otherwise the
        // target falls back to the whole bill.
        SelectedPart = Parts.FirstOrDefault(p => p.Id == previousPart && !p.Settled);
        // Runs with the old pending charge id so it can announce a charge that finished since the
        // last update.
        ApplyCharges(bill, previousCharge);
        OnPropertyChanged(nameof(HasPayments));
        OnPropertyChanged(nameof(HasParts));
        OnPropertyChanged(nameof(HasAdjustments));
        // When paying the whole bill, the amount is refilled with the free balance if that balance
        // changed or the field is empty; an unchanged balance leaves a typed amount alone.
        // Example: balance 10000 cents with a new 3000 cents pending charge gives free 7000, so
        // the field shows 7000 cents formatted. A free balance of 0 leaves the field blank.
        if (SelectedPart is null
            && (previousFree != FreeBalanceCents(bill) || string.IsNullOrWhiteSpace(AmountText)))
        {
            var free = FreeBalanceCents(bill);
            AmountText = free > 0 ? MoneyInput.Format(free) : string.Empty;
        }
    }

    /// <summary>
    /// Built-ins are added in the constructor, then LoadCategoriesAsync clears and refills the same
    /// collection, so bindings keep it.
    /// </summary>
    public ObservableCollection<PaymentMethodOption> Methods { get; }
    /// <summary>
    /// Changing the method changes which extra fields show and whether Pix QR and terminal charging
    /// are offered.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCash), nameof(IsCourtesy), nameof(NeedsReference), nameof(IsCard), nameof(OffersPixQr), nameof(OffersTerminal))]
    [NotifyCanExecuteChangedFor(nameof(ShowPixQrCommand), nameof(ChargeTerminalCommand))]
    private PaymentMethodOption _selectedMethod = null!;
    [ObservableProperty]
    private string? _amountText;
    [ObservableProperty]
    private string? _tenderedText;
    [ObservableProperty]
    private string? _referenceText;
    [ObservableProperty]
    private string? _reasonText;
    /// <summary>
    /// Last payment and change texts stay across bill updates until the next successful payment
    /// replaces them.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasLastPayment))]
    private string? _lastPaymentText;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasLastChange))]
    private string? _lastChangeText;

    public bool HasLastPayment => !string.IsNullOrEmpty(LastPaymentText);
    public bool HasLastChange => !string.IsNullOrEmpty(LastChangeText);

    public bool IsCash => SelectedMethod?.Code == "CASH";
    public bool IsCourtesy => SelectedMethod?.Code == "COURTESY";
    public bool NeedsReference => SelectedMethod?.Code == "PIX";
    /// <summary>
    /// Card-like methods (debit, credit, voucher) carry brand, authorization and NSU; Pix carries a
    /// reference, and courtesy a reason.
    /// </summary>
    public bool IsCard => SelectedMethod?.Code is "DEBIT" or "CREDIT" or "VOUCHER";
    /// <summary>Bandeiras informáveis (Dom §7.3): nunca PAN, CVV, trilha ou dados da chave PIX.</summary>
    public static IReadOnlyList<CardBrandOption> CardBrandOptions { get; } =
        new List<CardBrandOption> { new(null, "Não informada") }
            .Concat(CardBrands.All.Select(brand => new CardBrandOption(brand, Labels.CardBrand(brand))))
            .ToList();
    /// <summary>
    /// Resets to the null "not informed" option after each successful payment.
    /// </summary>
    [ObservableProperty]
    private CardBrandOption _selectedCardBrand = null!;
    [ObservableProperty]
    private string? _authorizationText;
    [ObservableProperty]
    private string? _nsuText;

    /// <summary>
    /// Parte contra a qual o próximo lançamento é feito; nula é a conta inteira.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PaymentTargetText))]
    private SplitPartViewModel? _selectedPart;

    /// <summary>
    /// Picking a part fills the amount with its balance. Clearing the selection fills it with the
    /// bill balance when that is positive, and leaves the field as it is when the bill is paid or
    /// absent.
    /// </summary>
    partial void OnSelectedPartChanged(SplitPartViewModel? value)
    {
        if (value is not null)
        {
            AmountText = MoneyInput.Format(value.BalanceCents);
        }
        else if (Bill is { BalanceCents: > 0 } bill)
        {
            AmountText = MoneyInput.Format(bill.BalanceCents);
        }
    }

    public string PaymentTargetText => SelectedPart is null
        ? "Pagando: conta inteira"
        : "Pagando: " + SelectedPart.Label;

    private bool CanRegisterPayment() => IsOpen;

    [RelayCommand(CanExecute = nameof(CanRegisterPayment))]
    private async Task RegisterPaymentAsync()
    {
        // Bill and method are read once, so the request and the known payment ids refer to the
        // same bill even if a refresh replaces it during the call.
        var bill = Bill;
        var method = SelectedMethod;
        if (bill is null || method is null)
        {
            return;
        }
        if (!MoneyInput.TryParseCents(AmountText, out var amount, out var error))
        {
            ErrorMessage = "Valor: " + error;
            return;
        }
        // Tendered cash is read only for cash payments; blank sends null.
        long? tendered = null;
        if (IsCash && !string.IsNullOrWhiteSpace(TenderedText))
        {
            if (!MoneyInput.TryParseCents(TenderedText, out var received, out var tenderedError))
            {
                ErrorMessage = "Valor recebido: " + tenderedError;
                return;
            }
            tendered = received;
        }
        // Optional fields go only with the method that uses them, trimmed, and blanks become null.
        // The card brand code is null for the "not informed" option, and a null SelectedPart
        // targets the whole bill.
        var request = new RegisterPaymentRequest(method.Code, amount, tendered, _cashSessionId,
            SelectedPart?.Id,
            NeedsReference && !string.IsNullOrWhiteSpace(ReferenceText) ? ReferenceText.Trim() : null,
            IsCourtesy && !string.IsNullOrWhiteSpace(ReasonText) ? ReasonText.Trim() : null,
            method.CategoryId,
            IsCard ? SelectedCardBrand.Code : null,
            IsCard && !string.IsNullOrWhiteSpace(AuthorizationText) ? AuthorizationText.Trim() : null,
            IsCard && !string.IsNullOrWhiteSpace(NsuText) ? NsuText.Trim() : null);
        // Pagamentos que esta tela conhece; outro posto pode ter registrado mais um entre eles.
        var known = bill.Payments?.Select(p => p.Id).ToHashSet() ?? [];
        BillResponse? result = null;
        var confirmed = await RunIdempotentAsync(_payment, (bill.Id, request),
            async key => result = await _api.RegisterPaymentAsync(bill.Id, request, key),
            "Não foi possível confirmar o pagamento. Confirme novamente: o pagamento não será cobrado duas vezes.");
        if (confirmed && result is not null)
        {
            ApplyBill(result);
            // The new payment is the first id absent from known. Example: known {A, B} and a reply
            // with A, B, C names C. If no new id is found, a generic text is shown.
            var added = result.Payments?.FirstOrDefault(p => !known.Contains(p.Id));
            LastPaymentText = added is null
                ? "Pagamento registrado."
                : (added.CategoryName ?? Labels.PaymentMethod(added.Method)) + " "
                    + Money.Format(added.AmountCents) + " registrado.";
            // Change is shown only when positive; otherwise the previous change text is cleared.
            LastChangeText = added is { ChangeCents: > 0 }
                ? "Troco: " + Money.Format(added.ChangeCents)
                : null;
            // Per-payment fields are cleared. AmountText is left to ApplyBill, which has just
            // refilled it when needed.
            TenderedText = string.Empty;
            ReferenceText = string.Empty;
            ReasonText = string.Empty;
            AuthorizationText = string.Empty;
            NsuText = string.Empty;
            SelectedCardBrand = CardBrandOptions[0];
            InfoMessage = result.BalanceCents == 0
                ? "Conta quitada. Feche a conta com Ctrl+Enter."
                : "Saldo restante: " + Money.Format(result.BalanceCents) + ".";
        }
        else if (!confirmed && !_payment.IsUnconfirmed)
        {
            // Falha determinada (validação, saldo etc.): outro posto pode ter mudado a conta.
            _ = _refresh.RequestAsync();
        }
    }

    /// <summary>
    /// Cobrança em andamento desta conta (Init §23.4), lida da conta inteira.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasActiveCharge))]
    [NotifyCanExecuteChangedFor(nameof(ShowPixQrCommand), nameof(ChargeTerminalCommand), nameof(ConfirmChargeCommand), nameof(CancelChargeCommand))]
    private ChargeViewModel? _activeCharge;

    /// <summary>
    /// Only the first PENDING charge is tracked, and both charge-start commands stay disabled while
    /// it exists.
    /// </summary>
    public bool HasActiveCharge => ActiveCharge is not null;

    /// <summary>Cobranças aprovadas quando a conta já não devia: a devolver ao cliente.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasUnapplied))]
    private string? _unappliedText;

    /// <summary>
    /// Stays true while the bill lists any UNAPPLIED charge, not only when one has just arrived.
    /// </summary>
    public bool HasUnapplied => !string.IsNullOrEmpty(UnappliedText);

    /// <summary>Pix por QR e maquininha só quando a unidade os tem configurados.</summary>
    public bool OffersPixQr => SelectedMethod?.Code == "PIX" && _paymentSettings?.PixReady == true;
    /// <summary>
    /// Terminal charging needs a card-like method and a ready terminal; with settings null, neither
    /// Pix QR nor terminal is offered.
    /// </summary>
    public bool OffersTerminal => IsCard && _paymentSettings?.TerminalReady == true;
    public string TerminalButtonText =>
        _paymentSettings?.TerminalName is { } terminal
            ? "Cobrar na maquininha (" + terminal + ")"
            : "Cobrar na maquininha";

    /// <summary>
    /// Returns the balance not yet covered by pending charges, never below zero. Example: balance
    /// 10000 with pending charges of 3000 and 2000 gives 5000; balance 2000 with a pending 3000
    /// gives 0; a null bill gives 0.
    /// </summary>
    private static long FreeBalanceCents(BillResponse? bill) =>
        bill is null
            ? 0
            : Math.Max(0, bill.BalanceCents - (bill.Charges ?? [])
                .Where(c => c.Status == "PENDING").Sum(c => c.AmountCents));

    /// <summary>
    /// waitingBefore is the id of the charge that was pending before this update, or null if none
    /// was.
    /// </summary>
    private void ApplyCharges(BillResponse? bill, Guid? waitingBefore)
    {
        var charges = bill?.Charges ?? [];
        var pending = charges.FirstOrDefault(c => c.Status == "PENDING");
        ActiveCharge = pending is null ? null : new ChargeViewModel(pending);
        // UNAPPLIED charges are summed into one standing notice.
        var unapplied = charges.Where(c => c.Status == "UNAPPLIED").ToList();
        UnappliedText = unapplied.Count == 0 ? null
            : Money.Format(unapplied.Sum(c => c.AmountCents))
              + " aprovado(s) quando a conta já não devia: devolva ao cliente pela maquininha ou pelo banco.";
        // A cobrança que deixou de estar pendente chegou: contar o resultado ao atendente.
        if (waitingBefore is { } id && pending?.Id != id
            && charges.FirstOrDefault(c => c.Id == id) is { } finished)
        {
            // The outcome is announced once, when the charge that was pending is no longer the
            // pending one but still appears in the list. The label uses the category name, falling
            // back to the method label.
            var label = (finished.CategoryName ?? Labels.PaymentMethod(finished.Method))
                + " " + Money.Format(finished.AmountCents);
            switch (finished.Status)
            {
                case "APPROVED":
                    // A Pix QR approval names only the amount; a terminal approval adds brand and
                    // authorization when present.
                    InfoMessage = finished.Channel == "PIX_QR"
                        ? "Pix " + Money.Format(finished.AmountCents) + " confirmado."
                        : label + " aprovado na maquininha" + CardText(finished) + ".";
                    break;
                case "CANCELLED":
                    InfoMessage = "Cobrança de " + Money.Format(finished.AmountCents) + " cancelada.";
                    break;
                case "UNAPPLIED":
                    ErrorMessage = UnappliedText;
                    break;
                default:
                    // Any other status shows its lower-cased status label and the server's detail.
                    // Trim drops the trailing space when the detail is empty or null.
                    ErrorMessage = $"{label}: {Labels.ChargeStatus(finished.Status).ToLowerInvariant()}. {finished.Detail}".Trim();
                    break;
            }
        }
    }

    private static string CardText(PaymentChargeResponse charge)
    {
        // Example: brand and authorization both set give " (brand label · aut. code)". Neither set
        // gives an empty string, so the caller's sentence ends at its period.
        var parts = new List<string>();
        if (!string.IsNullOrEmpty(charge.CardBrand))
        {
            parts.Add(Labels.CardBrand(charge.CardBrand));
        }
        if (!string.IsNullOrEmpty(charge.AuthorizationCode))
        {
            parts.Add("aut. " + charge.AuthorizationCode);
        }
        return parts.Count == 0 ? string.Empty : " (" + string.Join(" · ", parts) + ")";
    }

    /// <summary>
    /// A new charge needs an OPEN bill, a configured channel for the selected method, and no charge
    /// already pending.
    /// </summary>
    private bool CanShowPixQr() => IsOpen && OffersPixQr && ActiveCharge is null;

    [RelayCommand(CanExecute = nameof(CanShowPixQr))]
    private Task ShowPixQrAsync() => StartChargeAsync("PIX_QR");

    private bool CanChargeTerminal() => IsOpen && OffersTerminal && ActiveCharge is null;

    [RelayCommand(CanExecute = nameof(CanChargeTerminal))]
    private Task ChargeTerminalAsync() => StartChargeAsync("TERMINAL");

    /// <summary>
    /// Shared by Pix QR and terminal, which differ only in the channel string. It uses the same
    /// amount field, selected part and cash shift as a manual payment.
    /// </summary>
    private async Task StartChargeAsync(string channel)
    {
        var bill = Bill;
        var method = SelectedMethod;
        if (bill is null || method is null)
        {
            return;
        }
        if (!MoneyInput.TryParseCents(AmountText, out var amount, out var error))
        {
            ErrorMessage = "Valor: " + error;
            return;
        }
        var request = new StartChargeRequest(channel, method.Code, amount, method.CategoryId,
            SelectedPart?.Id, _cashSessionId, null);
        BillResponse? result = null;
        var confirmed = await RunIdempotentAsync(_charge, (bill.Id, request),
            async key => result = await _api.StartChargeAsync(bill.Id, request, key),
            "Não foi possível confirmar o envio da cobrança. Envie de novo: ela não será criada duas vezes.");
        if (confirmed && result is not null)
        {
            ApplyBill(result);
            // The created charge comes back through ApplyBill as the pending charge, and its
            // channel picks the instruction shown.
            if (ActiveCharge is { } created)
            {
                InfoMessage = created.IsPix
                    ? "Mostre o QR ao cliente. Confirme quando o Pix aparecer no aplicativo do banco."
                    : "Cobrança enviada à maquininha. O pagamento entra sozinho quando for aprovado.";
            }
        }
        else if (!confirmed && !_charge.IsUnconfirmed)
        {
            _ = _refresh.RequestAsync();
        }
    }

    /// <summary>
    /// Only a pending Pix charge can be confirmed by hand.
    /// </summary>
    private bool CanConfirmCharge() => ActiveCharge is { IsPix: true };

    [RelayCommand(CanExecute = nameof(CanConfirmCharge))]
    private async Task ConfirmChargeAsync()
    {
        if (ActiveCharge is not { } charge)
        {
            return;
        }
        BillResponse? result = null;
        // The charge id is the value passed with the idempotent action; the bill comes back from
        // the confirm call.
        var confirmed = await RunIdempotentAsync(_confirmCharge, charge.Id,
            async key => result = await _api.ConfirmChargeAsync(charge.Id, key),
            "Não foi possível confirmar o Pix. Confirme novamente: ele não será registrado duas vezes.");
        if (confirmed && result is not null)
        {
            ApplyBill(result);
        }
        else if (!confirmed && !_confirmCharge.IsUnconfirmed)
        {
            _ = _refresh.RequestAsync();
        }
    }

    private bool CanCancelCharge() => ActiveCharge is not null;

    [RelayCommand(CanExecute = nameof(CanCancelCharge))]
    private async Task CancelChargeAsync()
    {
        if (ActiveCharge is not { } charge)
        {
            return;
        }
        if (!await RunAsync(async () =>
        {
            // On success the bill replaces the screen and the pending charge disappears with it.
            var bill = await _api.CancelChargeAsync(charge.Id);
            ApplyBill(bill);
        }))
        {
            // A cobrança pode já ter sido aprovada: o resultado chega pela atualização da conta.
            _ = _refresh.RequestAsync();
        }
    }

    /// <summary>Pagamento escolhido para estorno; nulo esconde a caixa de confirmação.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsRefundOpen))]
    private PaymentRowViewModel? _refundTarget;

    public bool IsRefundOpen => RefundTarget is not null;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ConfirmRefundCommand))]
    private string? _refundAmountText;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ConfirmRefundCommand))]
    private string? _refundReason;

    /// <summary>
    /// Opens the refund box for a row, prefilled with its refundable amount. The reason starts
    /// empty, so the confirm command stays disabled until one is typed.
    /// </summary>
    private void SelectForRefund(PaymentRowViewModel payment)
    {
        RefundTarget = payment;
        RefundAmountText = MoneyInput.Format(payment.RefundableCents);
        RefundReason = string.Empty;
    }

    private bool CanConfirmRefund() => RefundTarget is not null && !string.IsNullOrWhiteSpace(RefundReason);

    [RelayCommand(CanExecute = nameof(CanConfirmRefund))]
    private async Task ConfirmRefundAsync()
    {
        if (RefundTarget is not { } target)
        {
            return;
        }
        if (!MoneyInput.TryParseCents(RefundAmountText, out var amount, out var error))
        {
            ErrorMessage = "Valor do estorno: " + error;
            return;
        }
        // The refund is sent against the payment id, not the bill. On success the box closes; on
        // failure it stays open with the same inputs for a retry.
        var request = new RefundRequest(amount, RefundReason!.Trim());
        BillResponse? result = null;
        if (await RunIdempotentAsync(_refund, (target.Id, request),
            async key => result = await _api.RefundPaymentAsync(target.Id, request, key),
            "Não foi possível confirmar o estorno. Confirme novamente: ele não será feito duas vezes.") && result is not null)
        {
            ApplyBill(result);
            RefundTarget = null;
            InfoMessage = "Estorno de " + Money.Format(amount) + " registrado.";
        }
    }

    [RelayCommand]
    private void CancelRefund() => RefundTarget = null;

    /// <summary>EQUAL, BY_ITEM, BY_AMOUNT ou BY_TAB (§22.2.4).</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsEqualSplit), nameof(IsItemSplit), nameof(IsAmountSplit), nameof(IsTabSplit), nameof(SelectedSplitMode))]
    private string _splitMode = null!;
    [ObservableProperty]
    private decimal? _splitSharesInput;

    /// <summary>Modo de divisão escolhido na lista.</summary>
    public SplitModeOption? SelectedSplitMode
    {
        // The getter maps the code back to its option; a null set is ignored, so the list cannot
        // clear the mode.
        get => SplitModes.FirstOrDefault(m => m.Code == SplitMode);
        set { if (value is not null) SplitMode = value.Code; }
    }

    public bool IsEqualSplit => SplitMode == "EQUAL";
    public bool IsItemSplit => SplitMode == "BY_ITEM";
    public bool IsAmountSplit => SplitMode == "BY_AMOUNT";
    public bool IsTabSplit => SplitMode == "BY_TAB";

    /// <summary>Número de pessoas na divisão por item.</summary>
    [ObservableProperty]
    private decimal? _peopleCountInput;

    /// <summary>
    /// Changing the count resizes every line's assignment slots at once.
    /// </summary>
    partial void OnPeopleCountInputChanged(decimal? value) => RebuildAssignments();

    /// <summary>
    /// Example: empty gives 2, 0 gives 1, 25 gives 20, and 3.7 gives 3, because the clamp runs on
    /// the decimal and the cast truncates.
    /// </summary>
    private int PeopleCount => (int)Math.Clamp(PeopleCountInput ?? 2, 1, 20);

    private void RebuildAssignments()
    {
        foreach (var line in Lines)
        {
            line.SetPeople(PeopleCount);
        }
    }

    [RelayCommand]
    private void AddAmountPart() => AmountParts.Add(new AmountPartInputViewModel($"Parte {AmountParts.Count + 1}", RemoveAmountPart));
    private void RemoveAmountPart(AmountPartInputViewModel part)
    {
        // At least one amount part always remains.
        if (AmountParts.Count > 1)
        {
            AmountParts.Remove(part);
        }
    }

    /// <summary>
    /// Splitting needs an OPEN bill; the scan handler checks the same condition before its
    /// automatic split by tab.
    /// </summary>
    private bool CanSplit() => IsOpen;

    [RelayCommand(CanExecute = nameof(CanSplit))]
    private async Task ApplySplitAsync()
    {
        var bill = Bill;
        if (bill is null)
        {
            return;
        }
        // BuildSplit sets ErrorMessage itself whenever it returns null.
        var request = BuildSplit();
        if (request is null)
        {
            return;
        }
        if (await RunAsync(async () =>
        {
            var updated = await _api.SplitBillAsync(bill.Id, request);
            ApplyBill(updated);
        }))
        {
            InfoMessage = "Conta dividida (" + Labels.SplitMethod(request.Method) + "). Selecione uma parte para receber.";
        }
    }

    /// <summary>
    /// Builds the request for the selected mode from its inputs, or sets ErrorMessage and returns
    /// null.
    /// </summary>
    internal SplitRequest? BuildSplit()
    {
        switch (SplitMode)
        {
            case "EQUAL":
            {
                // Shares must be a whole number from 1 to 100: 2.5 or 0 is rejected, and 3 is sent
                // as 3.
                if (SplitSharesInput is not { } shares || shares < 1 || shares > 100 || shares != decimal.Truncate(shares))
                {
                    ErrorMessage = "Informe em quantas partes iguais dividir (1 a 100).";
                    return null;
                }
                return new SplitRequest("EQUAL", (int)shares);
            }
            case "BY_ITEM":
            {
                // One part per person, each listing the lines whose slot i is ticked. A line
                // ticked for two people appears in both, and an unticked line in none. Example: 2
                // people, line X ticked for both and Y for person 2, give Pessoa 1 [X] and Pessoa
                // 2 [X, Y]. The Count check skips lines with fewer slots than the index.
                var parts = Enumerable.Range(0, PeopleCount)
                    .Select(i => new PersonPart($"Pessoa {i + 1}",
                        Lines.Where(l => l.Assignments.Count > i && l.Assignments[i].IsAssigned)
                             .Select(l => l.Id).ToList()))
                    .ToList();
                return new SplitRequest("BY_ITEM", Parts: null, People: parts);
            }
            case "BY_AMOUNT":
            {
                var parts = new List<AmountPart>();
                foreach (var input in AmountParts)
                {
                    // The first part that does not parse aborts the split, with its label in the
                    // message.
                    if (!MoneyInput.TryParseCents(input.AmountText, out var cents, out var error))
                    {
                        ErrorMessage = input.Label + ": " + error;
                        return null;
                    }
                    // Blank labels become "Parte"; others are sent trimmed.
                    parts.Add(new AmountPart(string.IsNullOrWhiteSpace(input.Label) ? "Parte" : input.Label.Trim(), cents));
                }
                return new SplitRequest("BY_AMOUNT", Parts: parts);
            }
            // Any other mode, BY_TAB included, sends a tab split with no inputs.
            default:
                return new SplitRequest("BY_TAB");
        }
    }

    /// <summary>Desconto (true) ou acréscimo (false).</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSurcharge))]
    private bool _isDiscount;
    /// <summary>
    /// Two-way mirror of IsDiscount for the radio buttons. IsDiscount raises IsSurcharge, so both
    /// stay in step.
    /// </summary>
    public bool IsSurcharge { get => !IsDiscount; set => IsDiscount = !value; }
    [ObservableProperty]
    private string? _adjustmentAmountText;

    /// <summary>Percentual em vez de valor: vai em Rate e o servidor calcula o valor.</summary>
    [ObservableProperty]
    private string? _adjustmentRateText;
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ApplyAdjustmentCommand))]
    private string? _adjustmentReason;

    private bool CanApplyAdjustment() => IsOpen && !string.IsNullOrWhiteSpace(AdjustmentReason);

    [RelayCommand(CanExecute = nameof(CanApplyAdjustment))]
    private async Task ApplyAdjustmentAsync()
    {
        var bill = Bill;
        if (bill is null)
        {
            return;
        }
        long amount = 0;
        decimal? rate = null;
        // A percentage takes priority: when it is filled, the amount stays 0 and the rate goes in
        // the request. The fixed amount is parsed only when the percent field is blank.
        if (!string.IsNullOrWhiteSpace(AdjustmentRateText))
        {
            if (!MoneyInput.TryParseRate(AdjustmentRateText, out var parsed, out var rateError))
            {
                ErrorMessage = rateError;
                return;
            }
            rate = parsed;
        }
        else if (!MoneyInput.TryParseCents(AdjustmentAmountText, out amount, out var error))
        {
            ErrorMessage = "Valor do ajuste: " + error + " Ou informe um percentual.";
            return;
        }
        var request = new AdjustmentRequest(IsDiscount ? "DISCOUNT" : "SURCHARGE", amount, AdjustmentReason!.Trim(), rate);
        if (await RunAsync(async () =>
        {
            var updated = await _api.AddAdjustmentAsync(bill.Id, request);
            ApplyBill(updated);
        }))
        {
            InfoMessage = Labels.AdjustmentKind(request.Kind) + " aplicado.";
            // Inputs are cleared only on success, so a failed adjustment can be retried as typed.
            AdjustmentAmountText = string.Empty;
            AdjustmentRateText = string.Empty;
            AdjustmentReason = string.Empty;
        }
    }

    /// <summary>
    /// Closing needs an OPEN bill with a zero balance, so nothing can remain owed.
    /// </summary>
    private bool CanCloseBill() => IsOpen && IsSettled;

    [RelayCommand(CanExecute = nameof(CanCloseBill))]
    private async Task CloseBillAsync()
    {
        var bill = Bill;
        if (bill is null)
        {
            return;
        }
        // Success returns to the floor. A failure other than the outdated code requests a refresh,
        // unless IsOutdated is already set.
        if (await RunAsync(async () =>
        {
            var closed = await _api.CloseBillAsync(bill.Id);
            ApplyBill(closed);
        }))
        {
            _navigator.ShowFloor();
        }
        else if (!IsOutdated)
        {
            // Falha que não é a convergência (saldo, rota): outro posto pode ter mudado a conta.
            _ = _refresh.RequestAsync();
        }
    }

    /// <summary>Reabertura só de atendimento já encerrado (CLOSED), o único que o servidor reabre.</summary>
    public bool IsReopenAvailable => CanReopen && Session?.Status is "CLOSED";

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ReopenCommand))]
    private string? _reopenReason;

    /// <summary>
    /// IsReopenAvailable reads Session, and Session's attributes do not refresh this command, so it
    /// is refreshed on every session change.
    /// </summary>
    partial void OnSessionChanged(SessionResponse? value) => ReopenCommand.NotifyCanExecuteChanged();

    private bool CanReopenNow() => IsReopenAvailable && !string.IsNullOrWhiteSpace(ReopenReason);

    [RelayCommand(CanExecute = nameof(CanReopenNow))]
    private async Task ReopenAsync()
    {
        // The call returns only the session. The refresh that follows reloads the bill, and the
        // message appears after it completes.
        if (await RunAsync(async () =>
        {
            Session = await _api.ReopenSessionAsync(SessionId, new ReopenSessionRequest(ReopenReason!.Trim()));
        }))
        {
            ReopenReason = string.Empty;
            await _refresh.RequestAsync();
            InfoMessage = "Atendimento e conta reabertos.";
        }
    }

    /// <summary>Volta à tela do atendimento.</summary>
    [RelayCommand]
    private void BackToSession() => _navigator.OpenSession(SessionId);

    // Lê um Guid do payload JSON do evento; nulo se ausente ou inválido.
    private static Guid? ReadGuid(string? payload, string property)
    {
        // Example: an object with serviceSessionId holding a Guid string yields that Guid. An
        // empty payload, a non-object root, a missing property, a non-Guid value or malformed JSON
        // yields null.
        if (string.IsNullOrWhiteSpace(payload))
        {
            return null;
        }
        try
        {
            using var document = JsonDocument.Parse(payload);
            return document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty(property, out var element)
                && element.TryGetGuid(out var value) ? value : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
