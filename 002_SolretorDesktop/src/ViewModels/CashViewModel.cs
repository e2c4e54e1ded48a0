using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Solretor.Contracts;
using Solretor.Desktop.Services;

namespace Solretor.Desktop.ViewModels;

/// <summary>Abertura, movimentos, fechamento e conferência de caixa; repasses de taxa de serviço e de couvert.</summary>
public sealed partial class CashViewModel : ViewModelBase, IPageViewModel, IRealtimeAware
{
    private readonly ApiClient _api;
    private readonly RefreshCoalescer _refresh;

    // Anti-duplo-envio: repasse a garçom e repasse de couvert são pedidos
    // não repetíveis. Mantidos por ocorrência, para não bloquearem um ao outro.
    private readonly IdempotentAction<PayoutRequest> _payout = new();
    private readonly IdempotentAction<CouvertPayoutRequest> _couvertPayout = new();

    public CashViewModel(ApiClient api, UserContext context)
    {
        _api = api;
        _refresh = new RefreshCoalescer(RefreshCoreAsync);
        CanOpen = context.Can("cash.open");
        CanClose = context.Can("cash.close");
        CanMove = context.Can("cash.movement");

        OpeningBalanceText = string.Empty;
        OpeningNotes = string.Empty;
        MovementKind = MovementKinds[0];
        MovementAmountText = string.Empty;
        MovementReason = string.Empty;
        CloseNotes = string.Empty;
        PayoutAmountText = string.Empty;
        PayoutNotes = string.Empty;
        CouvertPayoutAmountText = string.Empty;
        CouvertPayoutNotes = string.Empty;
    }

    public string Title => "Caixa";
    public bool CanOpen { get; }
    public bool CanClose { get; }
    public bool CanMove { get; }

    /// <summary>Refresh de caixa/taxas em andamento.</summary>
    public Task PendingRefresh => _refresh.Current;

    public ObservableCollection<CashMovementRowViewModel> Movements { get; } = new();
    public ObservableCollection<ConferenceRowViewModel> Conference { get; } = new();
    public ObservableCollection<RegisterOptionViewModel> Registers { get; } = new();

    public IReadOnlyList<MovementKindOption> MovementKinds { get; } =
    [
        new("SUPPLY", "Suprimento (entrada)"),
        new("WITHDRAWAL", "Sangria (saída)"),
        new("ADJUSTMENT", "Ajuste")
    ];

    /// <summary>Um campo de contagem por linha da conferência do turno (dinheiro, cartão, PIX…),
    /// usado no formulário de fechamento.</summary>
    public ObservableCollection<ConferenceCountViewModel> Counts { get; } = new();
    public ObservableCollection<ConferenceRowViewModel> ClosedConference { get; } = new();
    public ObservableCollection<WaiterFeeRowViewModel> Waiters { get; } = new();

    // ---- caixa ----
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasNoShift))]
    private bool _isLoaded;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasOpenShift), nameof(HasNoShift), nameof(ShiftTitle), nameof(OpenedText),
        nameof(OpeningText), nameof(ExpectedDrawerText), nameof(SalesText), nameof(ClosedBillsText))]
    [NotifyCanExecuteChangedFor(nameof(AddMovementCommand), nameof(CloseShiftCommand), nameof(OpenShiftCommand))]
    private CashSessionResponse? _current;

    public bool HasOpenShift => Current is { Status: "OPEN" };
    public bool HasNoShift => IsLoaded && !HasOpenShift;

    public string ShiftTitle => Current is null
        ? "Nenhum caixa aberto"
        : (Current.CashRegisterName ?? "Caixa") + " — " + Labels.CashSessionStatus(Current.Status);

    public string OpenedText => Labels.DateTime(Current?.OpenedAt);
    public string OpeningText => Money.Format(Current?.OpeningBalanceCents);
    public string ExpectedDrawerText => Money.Format(Current?.ExpectedBalanceCents);
    public string SalesText => Money.Format(Current?.SalesCents);
    public string ClosedBillsText => Current is null ? "—" : Current.ClosedBillsCount.ToString();

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(OpenShiftCommand))]
    private RegisterOptionViewModel? _selectedRegister;

    [ObservableProperty]
    private string _openingBalanceText = string.Empty;

    [ObservableProperty]
    private string _openingNotes = string.Empty;

    private bool CanOpenShift() => CanOpen && !HasOpenShift && SelectedRegister is not null;

    [RelayCommand(CanExecute = nameof(CanOpenShift))]
    private async Task OpenShiftAsync()
    {
        var register = SelectedRegister;
        if (register is null)
        {
            return;
        }

        if (!MoneyInput.TryParseCents(OpeningBalanceText, out var opening, out var error))
        {
            ErrorMessage = "Fundo de troco: " + error;
            return;
        }

        var request = new OpenCashSessionRequest(
            register.Id, opening, string.IsNullOrWhiteSpace(OpeningNotes) ? null : OpeningNotes.Trim());
        // On success the result replaces Current through ApplyShift; LastClosed is cleared so the
        // previous closing summary does not sit beside the new shift.
        if (await RunAsync(async () => ApplyShift(await _api.OpenCashSessionAsync(request))))
        {
            LastClosed = null;
            OpeningBalanceText = string.Empty;
            OpeningNotes = string.Empty;
            InfoMessage = "Caixa " + register.Name + " aberto.";
            await LoadFeesAsync();
            await LoadCouvertAsync();
        }
        else
        {
            // A conclusão pode ter faltado de rede: outro terminal pode ter aberto este caixa.
            _refresh.RequestAsync();
        }
    }

    // ---- movimentos ----
    [ObservableProperty]
    private MovementKindOption _movementKind = null!;

    [ObservableProperty]
    private string _movementAmountText = string.Empty;

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(AddMovementCommand))]
    private string _movementReason = string.Empty;

    private bool CanAddMovement() => CanMove && HasOpenShift && !string.IsNullOrWhiteSpace(MovementReason);

    [RelayCommand(CanExecute = nameof(CanAddMovement))]
    private async Task AddMovementAsync()
    {
        var shift = Current;
        if (shift is null)
        {
            return;
        }

        if (!MoneyInput.TryParseCents(MovementAmountText, out var amount, out var error))
        {
            ErrorMessage = "Valor: " + error;
            return;
        }

        var request = new CashMovementRequest(MovementKind.Code, amount, MovementReason.Trim());
        if (await RunAsync(async () => ApplyShift(await _api.AddCashMovementAsync(shift.Id, request))))
        {
            InfoMessage = Labels.CashMovementKind(request.Kind) + " de " + Money.Format(amount) + " registrado.";
            MovementAmountText = string.Empty;
            MovementReason = string.Empty;
        }
    }

    // ---- fechamento / conferência ----
    [ObservableProperty]
    private string _closeNotes = string.Empty;

    /// <summary>Diferença (contado − esperado) do dinheiro na gaveta, calculada conforme a digitação.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CountedDifferenceText), "HasCountedDifference", nameof(IsCountedDivergent))]
    public partial long? CountedDifferenceCents { get; private set; }

    public string CountedDifferenceText =>
        CountedDifferenceCents is { } difference ? "dif. " + Labels.DifferenceShort(difference) : string.Empty;

    /// <summary>Há linha de dinheiro contada: o aviso de diferença aparece, mesmo quando é zero.</summary>
    public bool HasCountedDifference => CountedDifferenceCents is not null;

    /// <summary>
    /// Zero and null both mean nothing to flag; only a nonzero difference marks the count as
    /// divergent.
    /// </summary>
    public bool IsCountedDivergent => CountedDifferenceCents is not 0 and not null;

    /// <summary>Mantém o aviso de diferença da gaveta em dia, conforme a digitação.</summary>
    private void UpdateCountedDifference()
    {
        // Só as linhas de dinheiro já contadas: uma gaveta ainda em branco não tem diferença.
        var cash = Counts.Where(c => c.IsDrawer && c.DifferenceCents is not null).ToList();
        // Sums the difference of every drawer row, so a shift with two drawer rows shows their
        // combined gap. Null, not zero, when there is no drawer row, so "no cash line" is not
        // shown as "no difference". The ! assumes a drawer row always has a DifferenceCents value.
        CountedDifferenceCents = cash.Count == 0 ? null : cash.Sum(c => c.DifferenceCents!.Value);
    }

    private bool CanCloseShift() => CanClose && HasOpenShift;

    [RelayCommand(CanExecute = nameof(CanCloseShift))]
    private async Task CloseShiftAsync()
    {
        var shift = Current;
        if (shift is null)
        {
            return;
        }

        // If no drawer row exists, cash is null and TryParseCents receives null; the error label
        // then falls back to "Dinheiro".
        var cash = Counts.FirstOrDefault(c => c.IsDrawer);
        if (!MoneyInput.TryParseCents(cash?.CountedText, out var counted, out var error))
        {
            ErrorMessage = (cash?.Label ?? "Dinheiro") + " contado na gaveta: " + error;
            return;
        }

        // Todo método que entrou no turno (cartão, PIX…), mesmo zerado, precisa de um valor
        // próprio contado na fechadora.
        var byMethod = new List<MethodCount>();
        // Rows that are not countable are skipped and sent nowhere; the drawer row travels
        // separately as the counted balance.
        foreach (var count in Counts.Where(c => c.IsCountable && !c.IsDrawer))
        {
            // The first unparseable method aborts the whole close, so a blank card or PIX field
            // must be typed as 0 rather than left empty.
            if (!MoneyInput.TryParseCents(count.CountedText, out var value, out var countError))
            {
                ErrorMessage = count.Label + " contado: " + countError + " Informe 0 se não houve.";
                return;
            }

            byMethod.Add(new MethodCount(count.Method, value, count.CategoryId));
        }

        var request = new CloseCashSessionRequest(
            counted, string.IsNullOrWhiteSpace(CloseNotes) ? null : CloseNotes.Trim(), byMethod);
        CashSessionResponse? closed = null;
        // closed is set inside the lambda, so both done and a non-null result are checked before
        // treating the shift as closed.
        var done = await RunAsync(async () => closed = await _api.CloseCashSessionAsync(shift.Id, request));
        if (done && closed is not null)
        {
            LastClosed = closed;
            // Clearing Current after LastClosed is set keeps the closing summary on screen while
            // the open-shift panel empties.
            ApplyShift(null);
            CloseNotes = string.Empty;
            InfoMessage = closed.TotalDifferenceCents is 0 or null
                ? "Caixa fechado sem divergência."
                : "Caixa fechado com diferença total de " + Labels.Difference(closed.TotalDifferenceCents) + ".";
            // livres de novo — o operador pode abrir o próximo caixa direto aqui.
            await LoadRegistersAsync();
            await LoadFeesAsync();
            await LoadCouvertAsync();
        }
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasClosedResult), nameof(ClosedTitle), nameof(ClosedDrawerText),
        nameof(ClosedTotalDifferenceText), nameof(ClosedNotesText), nameof(HasClosedDivergence))]
    private CashSessionResponse? _lastClosed;

    partial void OnLastClosedChanged(CashSessionResponse? value)
    {
        ClosedConference.Clear();
        foreach (var line in value?.Conference ?? [])
        {
            ClosedConference.Add(new ConferenceRowViewModel(line));
        }
    }

    public bool HasClosedResult => LastClosed is not null;
    public string ClosedTitle => LastClosed is null
        ? string.Empty
        : $"Fechamento — {LastClosed.CashRegisterName ?? "Caixa"} ({Labels.DateTime(LastClosed.ClosedAt)})";
    public string ClosedDrawerText => LastClosed is null
        ? string.Empty
        : $"Gaveta: esperado {Money.Format(LastClosed.ExpectedBalanceCents)} · contado {Money.Format(LastClosed.CountedBalanceCents)} · diferença {Labels.Difference(LastClosed.DifferenceCents)}";
    public string ClosedTotalDifferenceText => Labels.Difference(LastClosed?.TotalDifferenceCents);
    public bool HasClosedDivergence => LastClosed?.TotalDifferenceCents is not (null or 0);
    public string ClosedNotesText => string.IsNullOrWhiteSpace(LastClosed?.Notes) ? "—" : LastClosed!.Notes!;

    // ---- taxa de serviço ----
    /// <summary>Resumo das taxas de serviço dos garçons.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasFees), nameof(FeesAccruedText), nameof(FeesPaidOutText), nameof(FeesPendingText))]
    private ServiceFeeSummaryResponse? _fees;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasFeesError))]
    private string? _feesError;

    public bool HasFees => Fees is not null;
    public bool HasFeesError => !string.IsNullOrEmpty(FeesError);
    public string FeesAccruedText => Money.Format(Fees?.AccruedCents);
    public string FeesPaidOutText => Money.Format(Fees?.PaidOutCents);
    public string FeesPendingText => Money.Format(Fees?.PendingCents);

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(PayoutCommand))]
    private WaiterFeeRowViewModel? _selectedWaiter;

    [ObservableProperty]
    private string _payoutAmountText = string.Empty;

    [ObservableProperty]
    private bool _payoutFromDrawer;

    [ObservableProperty]
    private string _payoutNotes = string.Empty;

    partial void OnSelectedWaiterChanged(WaiterFeeRowViewModel? value)
    {
        // Sugere o total pendente do garçom; o gerente ajusta antes de confirmar.
        PayoutAmountText = value is { PendingCents: > 0 } ? MoneyInput.Format(value.PendingCents) : string.Empty;
    }

    private bool CanPayout() => CanMove && SelectedWaiter is not null;

    [RelayCommand(CanExecute = nameof(CanPayout))]
    private async Task PayoutAsync()
    {
        var waiter = SelectedWaiter;
        if (waiter is null)
        {
            return;
        }

        if (!MoneyInput.TryParseCents(PayoutAmountText, out var amount, out var error))
        {
            ErrorMessage = "Valor do repasse: " + error;
            return;
        }

        // Pedido não repetível: chave por ocorrência; re-tentar reusa a chave, e o servidor
        // devolve a mesma resposta sem registrar dois repasses.
        var request = new PayoutRequest(
            waiter.WaiterUserId, amount, PayoutFromDrawer, Current?.Id,
            string.IsNullOrWhiteSpace(PayoutNotes) ? null : PayoutNotes.Trim());
        ServiceFeeSummaryResponse? result = null;
        // The same _payout instance is reused across retries so a repeated confirmation sends the
        // same key; the message tells the manager that confirming again is safe.
        var done = await this.RunIdempotentAsync(
            _payout, request, async key => result = await _api.PayoutServiceFeeAsync(request, key),
            "Não foi possível confirmar o repasse. Confirme novamente: ele não será pago duas vezes.");
        if (done && result is not null)
        {
            ApplyFees(result);
            PayoutNotes = string.Empty;
            InfoMessage = $"Repasse de {Money.Format(amount)} para {waiter.Name} registrado.";
            // A payout not taken from the drawer leaves the expected cash unchanged, so no reload
            // is needed.
            if (request.FromDrawer)
            {
                // Repasse novo em dinheiro: o dinheiro esperado na gaveta mudou.
                _refresh.RequestAsync();
            }
        }
    }

    // ---- couvert ----
    /// <summary>Resumo do couvert do turno.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasCouvert), nameof(CouvertAccruedText), nameof(CouvertPaidOutText),
        nameof(CouvertPendingText), nameof(CouvertAttractionText), nameof(CouvertPeopleText), nameof(CouvertExemptText))]
    [NotifyCanExecuteChangedFor(nameof(CouvertPayoutCommand))]
    private CouvertSummaryResponse? _couvert;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasCouvertError))]
    private string? _couvertError;

    /// <summary>
    /// An all-zero summary with no attraction today counts as no couvert, so the panel stays hidden
    /// on days without a performer.
    /// </summary>
    public bool HasCouvert => Couvert is { } c
        && (c.PendingCents != 0 || c.AccruedCents != 0 || c.PaidOutCents != 0 || c.Today is not null);
    public bool HasCouvertError => !string.IsNullOrEmpty(CouvertError);
    public string CouvertAccruedText => Money.Format(Couvert?.AccruedCents);
    public string CouvertPaidOutText => Money.Format(Couvert?.PaidOutCents);
    public string CouvertPendingText => Money.Format(Couvert?.PendingCents);

    /// <summary>"Nome · 20:00 – 23:00 · R$ 30,00 por pessoa", ou o aviso de que não há atração hoje (CF-04).</summary>
    public string CouvertAttractionText => Couvert?.Today is { } attraction
        ? $"{attraction.Name} · {attraction.StartsAt} – {attraction.EndsAt} · {Money.Format(attraction.AmountCents)} por pessoa"
        : "Nenhuma atração hoje.";

    public string CouvertPeopleText => Couvert is null ? "—" : Labels.People(Couvert.ChargedPeople);
    public string CouvertExemptText => Couvert is null ? "—" : Labels.People(Couvert.ExemptPeople) + " · " + Money.Format(Couvert.ExemptCents);

    [ObservableProperty]
    private string _couvertPayoutAmountText = string.Empty;

    [ObservableProperty]
    private bool _couvertPayoutFromDrawer;

    [ObservableProperty]
    private string _couvertPayoutNotes = string.Empty;

    /// <summary>
    /// Enabled only while something is pending; ApplyCouvert also refreshes the suggested amount to
    /// the new pending total after each payout.
    /// </summary>
    private bool CanPayCouvert() => CanMove && Couvert is { PendingCents: > 0 };

    [RelayCommand(CanExecute = nameof(CanPayCouvert))]
    private async Task CouvertPayoutAsync()
    {
        if (!MoneyInput.TryParseCents(CouvertPayoutAmountText, out var amount, out var error))
        {
            ErrorMessage = "Valor do repasse: " + error;
            return;
        }

        // Pedido não repetível: chave por ocorrência; re-tentar reusa a chave.
        var request = new CouvertPayoutRequest(
            amount, CouvertPayoutFromDrawer, Current?.Id, string.IsNullOrWhiteSpace(CouvertPayoutNotes) ? null : CouvertPayoutNotes.Trim());
        CouvertSummaryResponse? result = null;
        var done = await this.RunIdempotentAsync(
            _couvertPayout, request, async key => result = await _api.PayoutCouvertAsync(request, key),
            "Não foi possível confirmar o repasse ao artista. Confirme novamente: ele não será pago duas vezes.");
        if (done && result is not null)
        {
            ApplyCouvert(result);
            CouvertPayoutNotes = string.Empty;
            InfoMessage = "Repasse de " + Money.Format(amount) + " ao artista registrado.";
            if (request.FromDrawer)
            {
                // Repasse em dinheiro: o dinheiro esperado na gaveta mudou.
                _refresh.RequestAsync();
            }
        }
    }

    private void ApplyCouvert(CouvertSummaryResponse summary)
    {
        Couvert = summary;
        // Refills the payout field with the full pending amount on every load, overwriting
        // whatever was typed.
        CouvertPayoutAmountText = summary.PendingCents > 0 ? MoneyInput.Format(summary.PendingCents) : string.Empty;
    }

    private async Task LoadCouvertAsync()
    {
        try
        {
            ApplyCouvert(await _api.GetCouvertAsync(Current?.Id));
            CouvertError = null;
        }
        catch (ApiException error)
        {
            // A failed load keeps the previous Couvert summary and only sets the error text.
            CouvertError = error.Body.Message;
        }
        catch (ServerUnreachableException error)
        {
            CouvertError = error.Message;
        }
    }

    private async Task LoadFeesAsync()
    {
        try
        {
            ApplyFees(await _api.GetServiceFeesAsync(Current?.Id));
            FeesError = null;
        }
        catch (ApiException error)
        {
            FeesError = error.Body.Message;
        }
        catch (ServerUnreachableException error)
        {
            FeesError = error.Message;
        }
    }

    // ---- notas fiscais pendentes ----
    /// <summary>Contingência + pendentes: notas não transmitidas, que a contabilidade cobra do fechamento.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasPendingFiscal), nameof(PendingFiscalText))]
    private int _pendingFiscalCount;

    public bool HasPendingFiscal => PendingFiscalCount > 0;
    public string PendingFiscalText => PendingFiscalCount == 1
        ? "1 venda fechada ainda sem documento fiscal autorizado."
        : $"{PendingFiscalCount} vendas fechadas ainda sem documento fiscal autorizado.";

    /// <summary>
    /// Initial load, resync and realtime events all share the one coalesced refresh.
    /// </summary>
    public Task LoadAsync() => _refresh.RequestAsync();

    public Task ResyncAsync() => _refresh.RequestAsync();

    public void OnRealtimeMessage(RealtimeMessage message)
    {
        // Abertura/movimento/fechamento e taxas de serviço (baixa/pagamento/estorno) de qualquer
        // terminal: eventos de caixa, da taxa de serviço e das
        // contas, que mudam a taxa (adição/recálculo) e o dinheiro esperado na gaveta.
        var type = message.EventType ?? string.Empty;
        // Ordinal prefix match on the event type; a null type becomes empty and matches nothing.
        if (type.StartsWith("cash_session.", StringComparison.Ordinal)
            || type.StartsWith("service_fee.", StringComparison.Ordinal)
            || type.StartsWith("bill.", StringComparison.Ordinal))
        {
            _refresh.RequestAsync();
        }
    }

    // Carga principal e refresh manual compartilham a mesma execução coalescida: vários
    // mensagens de SignalR ou reentradas na aba colapsam em menos requisições.
    [RelayCommand]
    private Task RefreshAsync() => _refresh.RequestAsync();

    private async Task RefreshCoreAsync()
    {
        await RunAsync(async () =>
        {
            var currentTask = _api.GetCurrentCashSessionAsync();
            var registersTask = _api.GetCashRegistersAsync();
            // Both requests run concurrently; if either fails the exception escapes WhenAll and
            // RunAsync handles it, so neither result is applied and IsLoaded stays as it was.
            await Task.WhenAll(currentTask, registersTask);
            ApplyShift(currentTask.Result);
            ApplyRegisters(registersTask.Result);
            IsLoaded = true;
        }, clearMessages: false);

        // Taxas, couvert e o alerta fiscal à contabilidade não dependem da carga principal.
        await LoadFeesAsync();
        await LoadCouvertAsync();
        await LoadFiscalAsync();
    }

    /// <summary>Quantas notas estão fora da SEFAZ — falha de transmissão e ilhada em contingência.</summary>
    private async Task LoadFiscalAsync()
    {
        try
        {
            // The two queries run one after the other; if either fails the count falls back to 0,
            // which hides the warning instead of showing a partial number.
            var pending = await _api.GetFiscalDocumentsAsync("PENDING");
            var contingency = await _api.GetFiscalDocumentsAsync("CONTINGENCY");
            // Example: 2 pending plus 1 in contingency shows "3 vendas fechadas…".
            PendingFiscalCount = pending.Count + contingency.Count;
        }
        catch (Exception error) when (error is ApiException or ServerUnreachableException)
        {
            PendingFiscalCount = 0;
        }
    }

    /// <summary>Atualiza só a lista de caixas — as contagens do fechamento digitadas ficam
    /// intactas, diferente de <see cref="ApplyShift"/>.</summary>
    private async Task LoadRegistersAsync()
    {
        try
        {
            var registers = await _api.GetCashRegistersAsync();
            ApplyRegisters(registers);
        }
        catch (Exception error) when (error is ApiException or ServerUnreachableException)
        {
            // Segue sem a lista atualizada; o operador já consegue abrir o caixa e o
            // servidor recusa um caixa que, entretanto, tenha sido comprometido em outro terminal.
        }
    }

    private void ApplyShift(CashSessionResponse? shift)
    {
        // Preserva o que o operador já contou ou digitou caso a tela seja recarregada enquanto
        // confere — o reload automático do SignalR não pode apagar trabalho em andamento.
        var keptStrings = Counts.ToDictionary(c => c.Key, c => c.CountedText);

        // Only an OPEN session becomes Current; a CLOSED one returned here is routed to LastClosed
        // so the closing summary still shows, and anything else clears Current.
        Current = shift is { Status: "OPEN" } ? shift : null;
        if (shift is { Status: "CLOSED" })
        {
            LastClosed = shift;
        }

        Movements.Clear();
        Conference.Clear();
        Counts.Clear();
        if (Current is null)
        {
            // With no open shift there is no drawer to pay from, so both payouts default back to
            // not-from-drawer; an open shift turns the waiter's on again below.
            PayoutFromDrawer = false;
            CouvertPayoutFromDrawer = false;
            // Counts is empty at this point, so this sets CountedDifferenceCents to null and hides
            // the stale drawer difference.
            UpdateCountedDifference();
            return;
        }

        // Newest movement first.
        foreach (var movement in (Current.Movements ?? []).OrderByDescending(m => m.CreatedAt))
        {
            Movements.Add(new CashMovementRowViewModel(movement));
        }

        foreach (var row in Current.Conference ?? [])
        {
            Conference.Add(new ConferenceRowViewModel(row));
            // Each count row gets UpdateCountedDifference as its callback, so typing in any row
            // recomputes the drawer difference.
            Counts.Add(new ConferenceCountViewModel(
                row, keptStrings.GetValueOrDefault(ConferenceCountViewModel.KeyOf(row)) ?? string.Empty,
                UpdateCountedDifference));
        }

        UpdateCountedDifference();
        PayoutFromDrawer = true;
    }

    private void ApplyRegisters(IReadOnlyList<CashRegisterResponse> registers)
    {
        var selected = SelectedRegister?.Id;
        Registers.Clear();
        foreach (var register in registers.Where(r => r.Active))
        {
            Registers.Add(new RegisterOptionViewModel(register));
        }

        // Keep the previous choice if that register is still active; otherwise prefer the first
        // register not in use, then any register, and null when the list is empty, which disables
        // opening.
        SelectedRegister = Registers.FirstOrDefault(r => r.Id == selected)
            ?? Registers.FirstOrDefault(r => !r.IsInUse)
            ?? Registers.FirstOrDefault();
    }

    private void ApplyFees(ServiceFeeSummaryResponse fees)
    {
        var selected = SelectedWaiter?.WaiterUserId;
        Fees = fees;
        Waiters.Clear();
        foreach (var waiter in fees.Waiters ?? [])
        {
            Waiters.Add(new WaiterFeeRowViewModel(waiter));
        }

        // Keep the same waiter after a reload when still listed; otherwise select the first one
        // with something pending, or none.
        SelectedWaiter = Waiters.FirstOrDefault(w => w.WaiterUserId == selected)
            ?? Waiters.FirstOrDefault(w => w.PendingCents > 0);
    }
}
