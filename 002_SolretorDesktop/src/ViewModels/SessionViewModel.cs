using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Solretor.Contracts;
using Solretor.Desktop.Services;

namespace Solretor.Desktop.ViewModels;

/// <summary>
/// Active waiter workflow: one service session (the party), menu, draft order,
/// submission, and the consumption breakdown per comanda.
/// </summary>
public sealed partial class SessionViewModel
    : ViewModelBase, IPageViewModel, IRealtimeAware, IComandaScanTarget
{
    private readonly ApiClient _api;
    private readonly INavigator _navigator;
    private readonly RefreshCoalescer _refresh;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly List<ProductItemViewModel> _allProducts = [];
    private readonly HashSet<Guid> _knownOrderIds = [];

    // The pending draft (unsent) order of this session, if any.
    private Guid? _draftOrderId;

    // Retry identity for an AddItem attempt whose primary request was aborted.
    private PendingSubmit? _pendingSubmit;
    private bool _menuLoaded;

    public SessionViewModel(ApiClient api, UserContext context, INavigator navigator, Guid sessionId)
    {
        _api = api;
        _navigator = navigator;
        SessionId = sessionId;
        Context = context;
        _refresh = new RefreshCoalescer(RefreshCoreAsync);
        CanTransfer = context.Can("service.transfer");
        CanMoveItems = context.Can("order.create");
        CanOpenComanda = context.Can("service.open");
    }

    public Guid SessionId { get; }

    public UserContext Context { get; }

    public string Title => Session is null ? "Atendimento" : $"Atendimento #{Session.Code}";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Title), nameof(TablesText), nameof(WaiterText),
        nameof(StatusText), nameof(GuestText), nameof(OpenedText), nameof(SentTotalText),
        nameof(DraftTotalText), nameof(TotalText), nameof(CouvertPreviewText))]
    public partial SessionResponse? Session { get; set; }

    public ObservableCollection<CategoryFilterViewModel> Categories { get; } = [];
    public ObservableCollection<ProductItemViewModel> FilteredProducts { get; } = [];
    public ObservableCollection<OrderLineViewModel> DraftItems { get; } = [];
    public ObservableCollection<OrderLineViewModel> SentItems { get; } = [];
    public ObservableCollection<StationProgressViewModel> Production { get; } = [];
    public ObservableCollection<SessionTableRowViewModel> CurrentTables { get; } = [];
    public ObservableCollection<FreeTableOption> FreeTables { get; } = [];
    public ObservableCollection<TabResponse> Tabs { get; } = [];
    public ObservableCollection<LaunchTabOption> LaunchTabs { get; } = [];

    public string TablesText => Session is null ? "—"
        : Session.Tables?.Select(t => t.Code ?? t.Label ?? "?").ToList() is { Count: > 0 } tables
            ? tables.Count == 1 ? $"Mesa {tables[0]}" : "Mesas " + string.Join(", ", tables)
            : Session.Kind switch { "COUNTER" => "Balcão", "TAKEAWAY" => "Retirada", _ => "Sem mesa" };

    public string WaiterText => "Garçom: " + (Session?.WaiterName ?? "—");

    public string StatusText => Labels.SessionStatus(Session?.Status);

    public string GuestText => Session is null ? "—"
        : Session.GuestCount == 1 ? "1 pessoa" : $"{Session.GuestCount} pessoas";

    public string OpenedText => Session is null ? "—" : "Aberto às " + Labels.Time(Session.OpenedAt);

    public string SentTotalText => Money.Format(Session?.SentTotalCents);

    public string DraftTotalText => Money.Format(Session?.DraftTotalCents);

    public string TotalText => Money.Format(Session?.TotalCents);

    [ObservableProperty]
    private CategoryFilterViewModel? _selectedCategory;

    [ObservableProperty]
    private string _searchText = string.Empty;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(AddSelectedProductCommand))]
    private ProductItemViewModel? _selectedProduct;

    /// <summary>Options sub-flow for a product with modifiers/half-half; null when closed.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsOptionsOpen))]
    private ProductOptionsViewModel? _pendingOptions;

    public bool IsOptionsOpen => PendingOptions is not null;

    public bool HasNoProducts => _menuLoaded && FilteredProducts.Count == 0;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasDraftItems), nameof(DraftOrderTotalText), nameof(DraftOrderText))]
    [NotifyCanExecuteChangedFor(nameof(SubmitCommand))]
    private OrderResponse? _draftOrder;

    public bool HasDraftItems => DraftItems.Count > 0;
    public bool HasSentItems => SentItems.Count > 0;
    public string DraftOrderTotalText => Money.Format(DraftOrder?.TotalCents ?? 0);
    public string DraftOrderText => DraftOrder is null ? "Nenhum item no rascunho" : $"Rascunho do pedido nº {DraftOrder.Number}";

    /// <summary>
    /// Completes once any scheduled read sync has finished, so the shell can reveal a
    /// product action only after the refreshed cart is on screen (CMA-61).
    /// </summary>
    public Task PendingRefresh => _refresh.Current;

    public bool HasProduction => Production.Count > 0;

    /// <summary>
    /// Production watch: open tickets grouped by production station.
    /// </summary>
    private void ApplyProduction(IReadOnlyList<OrderResponse> orders)
    {
        // Only sent orders count. Items still in a draft, or already delivered or cancelled, do
        // not appear in the production watch.
        var open = orders
            .Where(o => o.Status != "DRAFT")
            .SelectMany(o => o.Items ?? [])
            .Where(i => i.Status is "SUBMITTED" or "IN_PREPARATION" or "READY")
            .ToList();
        Production.Clear();
        foreach (var group in open
                     .GroupBy(i => i.ProductionStationName ?? "Produção")
                     .OrderBy(g => g.Key, StringComparer.CurrentCultureIgnoreCase))
        {
            // Every station group shares the same "now", so elapsed times across stations are
            // comparable within one refresh.
            Production.Add(new StationProgressViewModel(group.Key, group.ToList(), DateTimeOffset.UtcNow));
        }

        OnPropertyChanged(nameof(HasProduction));
        OnPropertyChanged(nameof(ProductionNoteText));
    }

    public string ProductionNoteText => $"Meta de preparo {Context.Unit.ProductionSlaMinutes} min";

    /// <summary>
    /// The unit's published couvert for the current service day, with the per-table /
    /// per-person preview of the count already captured (CMA-63).
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasCouvert), nameof(CouvertAttractionText), nameof(CouvertWindowText),
        nameof(CouvertPreviewText), nameof(CouvertExemptionText))]
    private CouvertSettingsResponse? _couvert;

    public bool HasCouvert => Couvert is { Enabled: true } && Couvert.Today is not null;

    public string CouvertAttractionText => Couvert?.Today?.Name ?? "—";

    public string CouvertWindowText => Couvert?.Today is { } today
        ? $"{today.StartsAt} – {today.EndsAt} · {Money.Format(today.AmountCents)} por pessoa"
        : string.Empty;

    public string CouvertPreviewText
    {
        get
        {
            if (Couvert?.Today is not { } today) return "—";
            // PER_TABLE charges one unit. Any other basis charges per guest, never fewer than one.
            // Example: 3 guests at 2500 cents show 3 × 25,00 = 75,00.
            var count = Couvert.Basis == "PER_TABLE" ? 1 : Math.Max(1, Session?.GuestCount ?? 1);
            return $"{count} × {Money.Format(today.AmountCents)} = {Money.Format(today.AmountCents * count)}";
        }
    }

    public string CouvertExemptionText => Couvert?.ExemptChildrenMaxAge is { } age
        ? $"Isento para crianças até {age} anos; as isenções são lançadas na conta."
        : "As isenções são lançadas na conta.";

    public async Task LoadAsync()
    {
        // The menu and couvert load only once per view model. Later calls only request the session
        // and order read.
        if (!_menuLoaded)
        {
            await RunAsync(LoadMenuAsync, showBusy: false);
            await LoadCouvertAsync();
        }

        // Coalesced: a menu open arriving during an open settle joins it instead of
        // overlapping a second read of the same header and order state (CMA-61).
        await _refresh.RequestAsync();
    }

    private async Task LoadCouvertAsync()
    {
        try
        {
            Couvert = await _api.GetCouvertSettingsAsync();
        }
        catch (Exception ex) when (ex is ApiException or ServerUnreachableException)
        {
            Couvert = null;
        }
    }

    /// <inheritdoc />
    public Task ResyncAsync() => _refresh.RequestAsync();

    /// <inheritdoc />
    public void OnRealtimeMessage(RealtimeMessage message)
    {
        if (IsRelevant(message)) _ = _refresh.RequestAsync();
    }

    /// <summary>
    /// True when the transport event belongs to this service: the session header itself
    /// or one of its orders, judged without an API read so nothing is blanked (CMA-63).
    /// </summary>
    internal bool IsRelevant(RealtimeMessage message)
    {
        var eventType = message.EventType ?? string.Empty;
        // Ordinal prefix checks: event type names are compared as exact identifiers, never by
        // culture rules.
        if (eventType.StartsWith("service_session.", StringComparison.Ordinal))
            return message.AggregateId == SessionId;
        if (!eventType.StartsWith("order.", StringComparison.Ordinal) &&
            !eventType.StartsWith("production_ticket.", StringComparison.Ordinal))
            return false;
        // Events for known orders pass without parsing the payload. For unknown orders, the
        // payload's serviceSessionId decides.
        if (message.AggregateId == SessionId || _knownOrderIds.Contains(message.AggregateId)) return true;
        var sessionId = ReadSessionId(message.Payload);
        // A missing or unparseable session id counts as relevant. Refreshing too often is cheaper
        // than missing an update for a new order of this session.
        return sessionId is null || sessionId == SessionId;
    }

    private static Guid? ReadSessionId(string? payload)
    {
        // Null, empty or whitespace payloads yield null, which IsRelevant treats as relevant.
        if (string.IsNullOrWhiteSpace(payload)) return null;
        try
        {
            using var document = System.Text.Json.JsonDocument.Parse(payload);
            if (document.RootElement.ValueKind == System.Text.Json.JsonValueKind.Object)
            {
                // Property names are matched exactly and case-sensitively. A value that is not a
                // GUID string is skipped rather than failing the parse.
                foreach (var property in document.RootElement.EnumerateObject())
                    if (property.NameEquals("serviceSessionId")
                        && property.Value.ValueKind == System.Text.Json.JsonValueKind.String
                        && property.Value.TryGetGuid(out var guid)) return guid;
            }
        }
        catch (System.Text.Json.JsonException) { }
        return null;
    }

    [RelayCommand]
    private Task RefreshAsync() => _refresh.RequestAsync();

    private async Task LoadMenuAsync()
    {
        // Categories and products load in parallel. If either fails, neither collection is
        // touched.
        var categoriesTask = _api.GetCategoriesAsync();
        var productsTask = _api.GetProductsAsync();
        await Task.WhenAll(categoriesTask, productsTask);

        var categories = categoriesTask.Result
            .Where(c => c.Active)
            .OrderBy(c => c.DisplayOrder)
            .ThenBy(c => c.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

        // Maps each category id to its sorted position. Products are then ordered by that
        // position, and products whose category is inactive or unknown sort last via int.MaxValue.
        var order = categories.Select((c, i) => (c.Id, i)).ToDictionary(x => x.Id, x => x.i);

        Categories.Clear();
        // The first entry, with a null id, means no category filter. It is selected by default
        // below.
        Categories.Add(new CategoryFilterViewModel(null, "Todas"));
        foreach (var c in categories)
            Categories.Add(new CategoryFilterViewModel(c.Id, c.Name));

        _allProducts.Clear();
        _allProducts.AddRange(productsTask.Result
            .Where(p => p.Available)
            .OrderBy(p => order.GetValueOrDefault(p.CategoryId, int.MaxValue))
            .ThenBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase)
            .Select(p => new ProductItemViewModel(p)));

        // Set before selecting the category, so HasNoProducts, raised by ApplyFilter, already
        // reflects the loaded menu.
        _menuLoaded = true;

        SelectedCategory = Categories[0];
        ApplyFilter();
    }

    private async Task RefreshCoreAsync()
    {
        // Refreshes wait behind any add, remove or submit holding the gate, so ApplyOrders never
        // overwrites a draft that a mutation is still producing.
        await _gate.WaitAsync();
        try
        {
            await RunAsync(async () =>
            {
                var sessionTask = _api.GetSessionAsync(SessionId);
                var ordersTask = _api.GetOrdersAsync(SessionId);
                // Session and orders are read in parallel. Both must succeed before either is
                // applied, keeping the header totals and the order lists from the same moment.
                await Task.WhenAll(sessionTask, ordersTask);
                Session = sessionTask.Result;
                ApplyOrders(ordersTask.Result);
            }, clearMessages: false, showBusy: false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Reloads only the header, keeping the tab summary current after a mutation.</summary>
    private async Task RefreshHeaderAsync()
    {
        try
        {
            Session = await _api.GetSessionAsync(SessionId);
        }
        catch (Exception ex) when (ex is ApiException or ServerUnreachableException)
        {
            // Keep the current view: the next checkout reconciles the service.
        }
    }

    private void ApplyOrders(IReadOnlyList<OrderResponse> orders)
    {
        // Rebuilt from the full order list on every read, so an order that left the session stops
        // counting as relevant to realtime filtering.
        _knownOrderIds.Clear();
        foreach (var o in orders) _knownOrderIds.Add(o.Id);

        // The draft is this device's own pending order.
        var draft = _draftOrderId is { } draftId
            ? orders.FirstOrDefault(o => o.Id == draftId && o.Status == "DRAFT")
            : null;
        // Falls back to the most recently created draft. With several drafts in the session, only
        // that one is shown and sent from here.
        draft ??= orders
            .Where(o => o.Status == "DRAFT")
            .OrderByDescending(o => o.CreatedAt)
            .FirstOrDefault();

        SetDraft(draft);

        // Server truth re-centres the menu: an erased draft presents as nothing pending,
        // and the stale retry identity may only retry the order it was created for.
        if (_pendingSubmit is { } pending && draft?.Id != pending.OrderId)
            _pendingSubmit = null;

        SentItems.Clear();
        foreach (var order in orders
                     .Where(o => o.Status != "DRAFT")
                     .OrderByDescending(o => o.SubmittedAt ?? o.CreatedAt))
        {
            foreach (var item in order.Items ?? [])
                SentItems.Add(new OrderLineViewModel(order, item, null, TabLabel(item.TabId), MoveCallback()));
        }

        ApplyProduction(orders);

        OnPropertyChanged(nameof(HasSentItems));
        PrintStatementCommand.NotifyCanExecuteChanged();
    }

    private void SetDraft(OrderResponse? order)
    {
        _draftOrderId = order?.Id;
        if (order is not null) _knownOrderIds.Add(order.Id);
        DraftItems.Clear();
        foreach (var item in order?.Items ?? [])
        {
            if (item.Status != "CANCELLED")
                DraftItems.Add(new OrderLineViewModel(order, item, RemoveItemAsync, TabLabel(item.TabId), MoveCallback()));
        }

        DraftOrder = order;
        OnPropertyChanged(nameof(HasDraftItems));
        SubmitCommand.NotifyCanExecuteChanged();
    }

    private void ApplyFilter()
    {
        var query = SearchKey(SearchText);
        var categoryId = SelectedCategory?.Id;

        FilteredProducts.Clear();
        foreach (var p in _allProducts)
        {
            if (categoryId is not null && p.CategoryId != categoryId) continue;
            // An empty query matches every product in the chosen category.
            if (query.Length > 0 && !p.SearchKey.Contains(query, StringComparison.Ordinal)) continue;
            FilteredProducts.Add(p);
        }

        // The selection is reset to the first visible product after every filter change, or null
        // when nothing matches, which disables the add command.
        SelectedProduct = FilteredProducts.FirstOrDefault();
        OnPropertyChanged(nameof(HasNoProducts));
    }

    internal static string SearchKey(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return string.Empty;
        // Lower-cases, then decomposes accents to base letter plus combining mark, which the loop
        // strips. Example: "  Açaí " becomes "acai". Product keys are assumed to be built the same
        // way, because matching uses an ordinal Contains.
        var normalized = text.Trim().ToLowerInvariant().Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(normalized.Length);
        foreach (var c in normalized)
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark) sb.Append(c);
        return sb.ToString();
    }

    private bool CanAddSelected() => SelectedProduct is not null;

    [RelayCommand(CanExecute = nameof(CanAddSelected))]
    private Task AddSelectedProductAsync() => AddProductAsync(SelectedProduct!);

    [RelayCommand]
    private async Task AddProductAsync(ProductItemViewModel product)
    {
        if (product is null) return;

        // Products with modifiers or half-half flavours go through the options
        // sub-flow; simple products add in one call, exactly as before.
        if (product.HasOptions)
        {
            PendingOptions = new ProductOptionsViewModel(product.Product);
            return;
        }

        PendingOptions = null;
        await AddItemCoreAsync(new AddItemRequest(product.Id, 1, null, null, null, null), product.Name);
    }

    [RelayCommand]
    private async Task ConfirmOptionsAsync()
    {
        var pending = PendingOptions;
        if (pending is null) return;

        if (!pending.TryBuildRequest(out var request, out var message))
        {
            pending.ValidationMessage = message;
            return;
        }

        pending.ValidationMessage = null;
        // The options panel stays open on failure, so the user's choices survive for a retry.
        if (await AddItemCoreAsync(request, pending.ProductName)) PendingOptions = null;
    }

    [RelayCommand]
    private void CancelOptions() => PendingOptions = null;

    private async Task<bool> AddItemCoreAsync(AddItemRequest request, string productName)
    {
        await _gate.WaitAsync();
        bool ok;
        try
        {
            ok = await RunAsync(async () =>
            {
                // An initialized guest session had to launch into a specific open
                // tab; any new draft the server creates lands on that tab.
                if (ShowLaunchChoice && SelectedLaunchTab is { } launch)
                    request = request with { TabId = launch.Tab.Id };

                var draft = DraftOrder;
                // With no draft yet, the first item creates the order. Otherwise it is appended to
                // the existing draft.
                var updated = draft is null
                    ? await _api.CreateOrderAsync(new CreateOrderRequest(SessionId, null, null,
                        new[] { request }))
                    : await _api.AddItemAsync(draft.Id, request);

                SetDraft(updated);

                // A successful AddItem supersedes any retry identity kept for a
                // previously failed submit, even when the draft order is the same.
                _pendingSubmit = null;
                InfoMessage = $"{request.Quantity}× {productName} adicionado ao rascunho.";
            });
        }
        finally
        {
            _gate.Release();
        }

        // A successful add refreshes only the header totals, because SetDraft already applied the
        // returned order.
        if (ok)
        {
            await RefreshHeaderAsync();
        }
        else if (DraftOrder is not null)
        {
            // The server may have committed even when the response was lost, and a
            // concurrent action may have changed the service: re-read the truth.
            _ = _refresh.RequestAsync();
        }

        return ok;
    }

    private async Task RemoveItemAsync(OrderLineViewModel line)
    {
        await _gate.WaitAsync();
        bool ok;
        try
        {
            ok = await RunAsync(async () =>
            {
                var updated = await _api.RemoveItemAsync(line.OrderId, line.ItemId);
                SetDraft(updated);
                // Any change to the draft invalidates a stored retry key, since a resubmit must
                // cover what is now in the draft.
                _pendingSubmit = null;
                InfoMessage = line.Name + " removido do rascunho.";
            });
        }
        finally
        {
            _gate.Release();
        }

        if (ok) await RefreshHeaderAsync();
        else _ = _refresh.RequestAsync();
    }

    private bool CanSubmit() => DraftItems.Count > 0;

    [RelayCommand(CanExecute = nameof(CanSubmit))]
    private async Task SubmitAsync()
    {
        if (DraftOrder is not { } draft) return;

        // Reuse the stored key only when it was made for this same draft, so a retry after a lost
        // response resends the identical key and the server can treat it as the same submit. A
        // different draft, or no stored identity, always gets a fresh key.
        var pending = _pendingSubmit is { OrderId: var id } current && id == draft.Id
            ? current
            : new PendingSubmit(draft.Id, Guid.NewGuid());
        _pendingSubmit = pending;

        ErrorMessage = null;
        InfoMessage = null;

        // Default to a read: SetDraft(null) below is provisional navigation, and a
        // superseding event must be able to coalesce. Only a lost submit response,
        // which leaves the order's true status unknown, forces a trailing read.
        var refresh = true;

        // The gate serialises the submit with add, remove and refresh, so no read can apply a
        // half-updated draft while the submit is in flight.
        await _gate.WaitAsync();
        IsBusy = true;
        try
        {
            var sent = await _api.SubmitOrderAsync(draft.Id, pending.Key);
            // Clear the retry identity before dropping the draft: once the server has answered,
            // the key has done its job and must not be reused for a later draft.
            _pendingSubmit = null;
            SetDraft(null);
            InfoMessage = $"Pedido nº {sent.Number} enviado para produção.";
        }
        catch (ServerUnreachableException ex)
        {
            // The submit may or may not have committed: keep the draft AND the
            // retry identity, and let the user confirm with a second tap.
            refresh = false;
            ErrorMessage = ex.Message + " Não foi possível confirmar o envio. Tente enviar novamente: o pedido não será duplicado.";
        }
        catch (ApiException ex)
        {
            // A server rejection is a definite answer, not an unknown outcome, so the key is
            // dropped and the next tap starts a new attempt.
            _pendingSubmit = null;
            ErrorMessage = ex.Body.Message;
        }
        catch (Exception ex)
        {
            AppLog.Error("Falha inesperada ao enviar pedido", ex);
            ErrorMessage = "Erro inesperado: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
            _gate.Release();
        }

        // A successful submit re-reads the settled state; a transport failure lets
        // the coalesced realtime re-read find an independently settled order.
        if (refresh)
            await _refresh.RequestAsync();
    }

    [RelayCommand]
    private void BackToFloor() => _navigator.ShowFloor();

    [RelayCommand]
    private void OpenBill() => _navigator.OpenBill(SessionId);

    [RelayCommand(CanExecute = nameof(CanPrintStatement))]
    private async Task PrintStatementAsync()
    {
        ConsumptionStatementResponse? statement = null;
        if (await RunAsync(async () => statement = await _api.PrintStatementAsync(SessionId)) && statement is not null)
        {
            InfoMessage = $"Extrato de conferência impresso: {Money.Format(statement.TotalCents)}. Não é documento fiscal; a mesa segue aberta.";
        }
    }

    /// <summary>
    /// Printing needs at least one sent item and a session that is still open or awaiting payment.
    /// </summary>
    private bool CanPrintStatement() => HasSentItems
        && Session?.Status is "OPEN" or "AWAITING_PAYMENT";

    // --- service_transfer (Cycle 36) ---------------------------------------

    public bool CanTransfer { get; }

    // --- move_item (Cycle 45) ----------------------------------------------

    public bool CanMoveItems { get; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowMenu))]
    private bool _isTablesPanelOpen;

    /// <summary>Hidden while the tables panel or the options sub-flow is open.</summary>
    public bool ShowMenu => !IsTablesPanelOpen && !IsOptionsOpen;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(JoinTableCommand))]
    [NotifyCanExecuteChangedFor(nameof(TransferTableCommand))]
    private FreeTableOption? _selectedFreeTable;

    /// <summary>The table a transfer moves off; chosen on the table map.</summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(TransferTableCommand))]
    private SessionTableRowViewModel? _transferFrom;

    public bool HasFreeTables => FreeTables.Count > 0;

    // --- comandas and delivery guests (Cycle 55) ---------------------------

    public bool CanOpenComanda { get; }

    /// <summary>Which comanda the next items lance into, and its phone notice.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SelectedCustomerText), nameof(CanEditCustomer))]
    private LaunchTabOption? _selectedLaunchTab;

    public string SelectedCustomerText
    {
        get
        {
            var tab = SelectedLaunchTab?.Tab;
            // Phone and name both absent shows the placeholder. Otherwise only the non-empty parts
            // are joined, including the masked document.
            if (tab?.CustomerName is null && tab?.CustomerPhone is null) return "Sem dados do cliente";
            return string.Join(" · ", new[] { tab?.CustomerName, Labels.Phone(tab?.CustomerPhone), tab?.CustomerDocumentMasked }
                .Where(p => !string.IsNullOrEmpty(p)));
        }
    }

    /// <summary>Customer data belongs to a tab, so there is something to edit once one is chosen.</summary>
    public bool CanEditCustomer => SelectedLaunchTab?.Tab is not null;

    // Edit form, optional: all blank unless the diner supplied them (consent rule).
    [ObservableProperty] private string _customerName = string.Empty;
    [ObservableProperty] private string _customerPhone = string.Empty;
    [ObservableProperty] private string _customerDocument = string.Empty;
    [ObservableProperty] private bool _isEditingCustomer;

    [RelayCommand]
    private void EditCustomer()
    {
        var tab = SelectedLaunchTab?.Tab;
        CustomerName = tab?.CustomerName ?? string.Empty;
        CustomerPhone = tab?.CustomerPhone ?? string.Empty;
        CustomerDocument = string.Empty; // never prefilled: the stored value is masked
        IsEditingCustomer = true;
    }

    [RelayCommand]
    private void CancelCustomer() => IsEditingCustomer = false;

    [RelayCommand]
    private Task SaveCustomerAsync() => RunAsync(async () =>
    {
        if (SelectedLaunchTab?.Tab is not { } tab) return;
        await _api.SetTabCustomerAsync(SessionId, tab.Id, new ComandaCustomerRequest(
            CustomerName.Trim(), CustomerPhone.Trim(),
            string.IsNullOrWhiteSpace(CustomerDocument) ? null : CustomerDocument.Trim()));
        IsEditingCustomer = false;
        Session = await _api.GetSessionAsync(SessionId);
        InfoMessage = "Dados do cliente da comanda atualizados.";
    });

    /// <summary>A physically scanned number: select it here, or hand off to a sibling.</summary>
    public async Task OnComandaScannedAsync(int number)
    {
        // A scanned card that is already an open tab here is simply selected, without any server
        // call.
        if (LaunchTabs.FirstOrDefault(t => t.Tab.CardNumber == number) is { } local)
        {
            SelectedLaunchTab = local;
            InfoMessage = "Lançando na " + local.Text + ".";
            return;
        }

        await RunAsync(async () =>
        {
            try
            {
                var located = await _api.GetComandaAsync(number);
                // A card in use elsewhere opens that card's session instead of this one.
                _navigator.OpenSession(located.ServiceSessionId);
            }
            catch (ApiException ex) when (ex.Code == "comanda_not_in_use")
            {
                if (CanOpenComanda)
                {
                    NewComandaText = number.ToString(CultureInfo.InvariantCulture);
                    InfoMessage = $"A comanda {number} está livre: confirme em + Comanda para entregá-la a um cliente desta mesa.";
                }
                else
                {
                    ErrorMessage = $"A comanda {number} não está em uso.";
                }
            }
        });
    }

    /// <summary>
    /// A choice is needed once there is more than one open tab, or any open tab that is not the
    /// host tab (the host tab is the one without a physical card).
    /// </summary>
    public bool ShowLaunchChoice => LaunchTabs.Count > 1 || LaunchTabs.Any(t => t.Tab.CardNumber is not null);

    /// <summary>
    /// "+ Comanda" is shown whenever the list is still showing: neither you nor a
    /// neighbour has ever handed one out (Cycle 55 feedback — you shouldn't have to
    /// go back to the map just to create the first one).
    /// </summary>
    public bool ShowComandaStrip => !ShowLaunchChoice && CanOpenComanda
        && Session?.Status is not ("CLOSED" or "CANCELLED");

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(AddComandaCommand))]
    private string _newComandaText = string.Empty;

    /// <summary>Digits only, at most five — never parsed as a locale number.</summary>
    private int? NewComandaNumber =>
        int.TryParse(new string(NewComandaText.Where(char.IsAsciiDigit).ToArray()), out var n)
        && n is > 0 and <= 99999 ? n : null;

    private bool CanAddComanda() => CanOpenComanda && NewComandaNumber is not null;

    [RelayCommand(CanExecute = nameof(CanAddComanda))]
    private Task AddComandaAsync() => RunAsync(async () =>
    {
        if (NewComandaNumber is not { } number) return;
        var comanda = await _api.OpenComandaAsync(new OpenComandaRequest(number, SessionId, null, null,
            GuestForm.Request(CustomerName, CustomerPhone, CustomerDocument)));
        NewComandaText = string.Empty;
        CustomerName = CustomerPhone = CustomerDocument = string.Empty;
        Session = await _api.GetSessionAsync(SessionId);
        // Selects the new comanda once the session reload has rebuilt LaunchTabs. If it is not
        // among them, the current choice is kept.
        SelectedLaunchTab = LaunchTabs.FirstOrDefault(t => t.Tab.Id == comanda.TabId) ?? SelectedLaunchTab;
        InfoMessage = $"Comanda {number} entregue. Os próximos itens vão para ela.";
    });

    [RelayCommand]
    private async Task ToggleTablesPanelAsync()
    {
        if (IsTablesPanelOpen)
        {
            IsTablesPanelOpen = false;
            return;
        }

        PendingOptions = null;
        IsTablesPanelOpen = true;
        await LoadFreeTablesAsync();
    }

    internal Task LoadFreeTablesAsync() => RunAsync(async () =>
    {
        var tables = await _api.GetTableMapAsync();
        var selected = SelectedFreeTable?.TableId;

        FreeTables.Clear();
        foreach (var t in tables.Where(t => t.Active && t.Status == "FREE")
                     .OrderBy(t => t.AreaName).ThenBy(t => t.DisplayOrder).ThenBy(t => t.Code))
            FreeTables.Add(new FreeTableOption(t.Id, t.Code, t.AreaName));

        // Keeps the previous selection only if that table is still free. Otherwise the selection
        // is cleared.
        SelectedFreeTable = FreeTables.FirstOrDefault(t => t.TableId == selected);
        OnPropertyChanged(nameof(HasFreeTables));
    }, clearMessages: false, showBusy: false);

    private bool CanJoin() => CanTransfer && SelectedFreeTable is not null;

    [RelayCommand(CanExecute = nameof(CanJoin))]
    private async Task JoinTableAsync()
    {
        if (SelectedFreeTable is not { } table) return;
        if (await RunAsync(async () =>
        {
            Session = await _api.AttachTableAsync(SessionId, table.TableId);
        }))
        {
            InfoMessage = "Mesa " + table.Code + " juntada a este atendimento.";
            SelectedFreeTable = null;
        }

        // Reloaded even after a failure, so a table taken by someone else in the meantime drops
        // out of the list.
        await LoadFreeTablesAsync();
    }

    private bool CanTransferTable() => CanTransfer && SelectedFreeTable is not null && TransferFrom is not null;

    [RelayCommand(CanExecute = nameof(CanTransferTable))]
    private async Task TransferTableAsync()
    {
        if (SelectedFreeTable is not { } to || TransferFrom is not { } from) return;
        if (await RunAsync(async () =>
        {
            Session = await _api.TransferTableAsync(SessionId, from.TableId, to.TableId);
        }))
        {
            InfoMessage = $"Atendimento trocado da mesa {from.Code} para a mesa {to.Code}.";
            SelectedFreeTable = null;
        }

        await LoadFreeTablesAsync();
    }

    private async Task DetachTableAsync(SessionTableRowViewModel table)
    {
        if (await RunAsync(async () =>
        {
            Session = await _api.DetachTableAsync(SessionId, table.TableId);
        }))
        {
            InfoMessage = "Mesa " + table.Code + " separada deste atendimento.";
        }

        // The map is a fresh read: the freed table shows up immediately, even when it
        // is not physically visible at this hall's tables area (Cycle 40 feedback).
        if (IsTablesPanelOpen) await LoadFreeTablesAsync();
    }

    public bool HasSeveralTabs => Tabs.Count > 1;

    /// <summary>Move picker state: the target order line and its destination.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsMoveOpen), nameof(MoveTitle))]
    [NotifyCanExecuteChangedFor(nameof(ConfirmMoveCommand))]
    private OrderLineViewModel? _moveTarget;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ConfirmMoveCommand))]
    private TabResponse? _moveDestination;

    public bool IsMoveOpen => MoveTarget is not null;
    public string MoveTitle => MoveTarget is { } line ? $"Mover {line.QuantityText} {line.Name} para a comanda" : string.Empty;

    private string? TabLabel(Guid? tabId) => Tabs.Count > 1 && tabId is { } id
        ? Tabs.FirstOrDefault(t => t.Id == id)?.Label
        : null;

    /// <summary>
    /// Moving is offered only with the move permission and at least two tabs to move between.
    /// </summary>
    private Action<OrderLineViewModel>? MoveCallback() => CanMoveItems && Tabs.Count > 1 ? BeginMove : null;

    private void BeginMove(OrderLineViewModel line)
    {
        MoveTarget = line;
        // Defaults to the first tab other than the line's own tab. That can be null, which keeps
        // confirm disabled.
        MoveDestination = Tabs.FirstOrDefault(t => t.Id != line.TabId);
    }

    private bool CanConfirmMove() => MoveTarget is not null && MoveDestination is not null
        && MoveDestination.Id != MoveTarget.TabId;

    [RelayCommand(CanExecute = nameof(CanConfirmMove))]
    private async Task ConfirmMoveAsync()
    {
        if (MoveTarget is not { } line || MoveDestination is not { } tab) return;
        if (await RunAsync(() => _api.MoveItemAsync(line.OrderId, line.ItemId, tab.Id)))
        {
            InfoMessage = $"{line.Name} movido para a comanda {tab.Label}.";
            MoveTarget = null;
            // Move re-prices only the order header; the header card totals come
            // from the session, so refresh both reads (Cycle 36 lesson replay).
            await _refresh.RequestAsync();
        }
    }

    [RelayCommand]
    private void CancelMove() => MoveTarget = null;

    partial void OnSessionChanged(SessionResponse? value)
    {
        // The row objects are rebuilt on every session change, so the chosen transfer source is
        // carried over by table id, falling back to the first table.
        var preserved = TransferFrom?.TableId;
        CurrentTables.Clear();
        foreach (var table in value?.Tables ?? [])
            CurrentTables.Add(new SessionTableRowViewModel(table,
                CanTransfer ? DetachTableAsync : null));

        TransferFrom = CurrentTables.FirstOrDefault(t => t.TableId == preserved)
                       ?? CurrentTables.FirstOrDefault();

        Tabs.Clear();
        foreach (var tab in value?.Tabs ?? [])
            Tabs.Add(tab);
        OnPropertyChanged(nameof(HasSeveralTabs));

        // The launch tab is also matched by id. A tab that closed falls back to the first open
        // tab, or null when none are open.
        var launch = SelectedLaunchTab?.Tab.Id;
        LaunchTabs.Clear();
        foreach (var tab in (value?.Tabs ?? []).Where(t => t.Status == "OPEN"))
            LaunchTabs.Add(new LaunchTabOption(tab));
        SelectedLaunchTab = LaunchTabs.FirstOrDefault(t => t.Tab.Id == launch) ?? LaunchTabs.FirstOrDefault();
        OnPropertyChanged(nameof(ShowLaunchChoice));
        OnPropertyChanged(nameof(ShowComandaStrip));
    }

    partial void OnSelectedCategoryChanged(CategoryFilterViewModel? value) => ApplyFilter();

    partial void OnSearchTextChanged(string value) => ApplyFilter();

    partial void OnPendingOptionsChanged(ProductOptionsViewModel? value)
    {
        // The options flow and the tables panel are mutually exclusive. Opening options closes the
        // tables panel, just as opening the panel clears any options.
        if (value is not null) IsTablesPanelOpen = false;
        OnPropertyChanged(nameof(ShowMenu));
    }

    /// <summary>
    /// The Key is sent with the submit of OrderId. Reusing it across retries lets the server
    /// recognise a duplicate submission.
    /// </summary>
    private sealed record PendingSubmit(Guid OrderId, Guid Key);
}
