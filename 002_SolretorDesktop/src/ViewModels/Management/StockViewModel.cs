/*
 * Keeps an unfiltered list of stock levels from the API and rebuilds the visible Levels rows from
 * it whenever the filter changes or data reloads. Selecting a row clears the action inputs, loads
 * that ingredient's movements and fills the ingredient form. Applying an action sends an entry,
 * loss, count or minimum to the API, merges the returned level into the list and reloads
 * movements. Page load, resync, the refresh command and realtime "stock." events all request
 * reloads through _refresh, which runs RefreshCoreAsync. The _reselecting flag lets the rebuilds
 * restore the selection without resetting the form.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Solretor.Contracts;
using Solretor.Desktop.Services;

namespace Solretor.Desktop.ViewModels.Management;

/// <summary>Estoque: níveis com tudo à vista, abaixo do mínimo marcado, negativo em destaque, e ações de operação.</summary>
public sealed partial class StockViewModel : ViewModelBase, IPageViewModel, IRealtimeAware
{
    private readonly ApiClient _api;
    private readonly RefreshCoalescer _refresh;
    /// <summary>
    /// Passed to RunIdempotentAsync for entries only; its failure message tells the user that
    /// resubmitting the same entry will not count it twice.
    /// </summary>
    private readonly IdempotentAction<StockEntryRequest> _entry = new();
    /// <summary>
    /// Source list for Levels, BelowMinimumCount and SummaryText; Levels is rebuilt from it, so
    /// changes must go here and then through ApplyFilter.
    /// </summary>
    private readonly List<StockLevelResponse> _levels = [];
    /// <summary>
    /// True only while Reselect runs, so OnSelectedLevelChanged does not clear inputs or reload
    /// movements when a rebuild restores the same ingredient.
    /// </summary>
    private bool _reselecting;

    public StockViewModel(ApiClient api, UserContext context)
    {
        _api = api;
        // The work the coalescer runs for each RequestAsync call made by this class.
        _refresh = new RefreshCoalescer(RefreshCoreAsync);
        CanManage = context.Can("stock.manage");
        Actions = new[]
        {
            new StockActionOption("entry", "Entrada"),
            new StockActionOption("loss", "Perda"),
            new StockActionOption("count", "Contagem"),
            new StockActionOption("minimum", "Mínimo")
        };
        // SelectedAction must be non-null before IsEntry, QuantityLabel and the other key-based
        // properties are read.
        SelectedAction = Actions[0];
        FilterText = string.Empty;
        QuantityText = string.Empty;
        CostText = string.Empty;
        ReasonText = string.Empty;
        IngredientName = string.Empty;
        // Same defaults that NewIngredient restores.
        IngredientUnit = "KG";
        IngredientActive = true;
    }

    public string Title => "Estoque";

    /// <summary>Ingredientes, unidades e ações de operação são cadastro de gestão: caixa só acompanha o nível.</summary>
    public bool CanManage { get; }

    public ObservableCollection<StockLevelRowViewModel> Levels { get; } = new();

    public ObservableCollection<StockMovementRowViewModel> Movements { get; } = new();

    public IReadOnlyList<UnitOption> Units { get; } = MeasureUnits.All
        .Select(u => new UnitOption(u, UnitName(u)))
        .ToList();

    /// <summary>Testes aguardam isto em vez de chutar um Task.Delay.</summary>
    public Task PendingRefresh => _refresh.Current;

    [ObservableProperty] private string filterText = null!;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelection), nameof(SelectionTitle), nameof(SelectionLevelText), nameof(SelectedUnitLabel))]
    [NotifyCanExecuteChangedFor(nameof(ApplyActionCommand))]
    private StockLevelRowViewModel? selectedLevel;

    public bool HasSelection => SelectedLevel is not null;

    public string SelectedUnitLabel => QuantityInput.UnitLabel(SelectedLevel?.Level.Unit);

    public string SelectionTitle => SelectedLevel?.Name ?? "Selecione um ingrediente";

    public string SelectionLevelText =>
        SelectedLevel is { } level ? $"Em estoque: {level.QuantityText} · mínimo {level.MinimumText}" : string.Empty;

    /// <summary>
    /// Negative quantities count even when BelowMinimum is false, so a level at -2 is included
    /// either way.
    /// </summary>
    public int BelowMinimumCount => _levels.Count(l => l.BelowMinimum || l.Quantity < 0);

    public string SummaryText => _levels.Count == 0
        ? "Nenhum ingrediente cadastrado."
        : BelowMinimumCount == 0
            ? $"{_levels.Count} ingredientes, todos acima do mínimo."
            : $"{_levels.Count} ingredientes · {BelowMinimumCount} abaixo do mínimo ou negativo(s).";

    partial void OnFilterTextChanged(string value) => ApplyFilter();

    private void ApplyFilter()
    {
        // Rows are recreated below, so the selection is remembered by ingredient id rather than by
        // row instance.
        var selectedId = SelectedLevel?.IngredientId;
        // The term and each name pass through the same SearchKey, so matching is on the normalized
        // form; an empty term keeps every level.
        var term = SessionViewModel.SearchKey(FilterText);

        Levels.Clear();
        // Descending on a bool puts true first: negative levels, then below-minimum ones, then the
        // rest by name. For example, a row at -1 sorts ahead of a below-minimum row, which sorts
        // ahead of a row above its minimum, whatever their names.
        foreach (var level in _levels
            .Where(l => term.Length == 0 || SessionViewModel.SearchKey(l.Name).Contains(term, StringComparison.Ordinal))
            .OrderByDescending(l => l.Quantity < 0)
            .ThenByDescending(l => l.BelowMinimum)
            .ThenBy(l => l.Name, StringComparer.CurrentCultureIgnoreCase))
        {
            Levels.Add(new StockLevelRowViewModel(level));
        }

        Reselect(selectedId);
        OnPropertyChanged(nameof(SummaryText));
    }

    /// <summary>
    /// If the id is null or filtered out, the selection becomes null. The finally block clears the
    /// flag even if a change handler throws.
    /// </summary>
    private void Reselect(Guid? ingredientId)
    {
        _reselecting = true;
        try
        {
            SelectedLevel = Levels.FirstOrDefault(l => l.IngredientId == ingredientId);
        }
        finally
        {
            _reselecting = false;
        }
    }

    private void ApplyLevel(StockLevelResponse level)
    {
        // Replaces the level with the same IngredientId, or appends one the list did not have yet.
        var index = _levels.FindIndex(l => l.IngredientId == level.IngredientId);
        if (index >= 0)
        {
            _levels[index] = level;
        }
        else
        {
            _levels.Add(level);
        }
        ApplyFilter();
        // Selects the updated ingredient after the rebuild, even if the filter had restored a
        // different selection.
        Reselect(level.IngredientId);
    }

    // ---------- ações de operação ----------

    public IReadOnlyList<StockActionOption> Actions { get; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsEntry), nameof(IsLoss), nameof(IsCount), nameof(IsMinimum), nameof(QuantityLabel), nameof(ReasonLabel), nameof(ApplyText))]
    private StockActionOption selectedAction = null!;

    public bool IsEntry => SelectedAction.Key == "entry";

    public bool IsLoss => SelectedAction.Key == "loss";

    public bool IsCount => SelectedAction.Key == "count";

    public bool IsMinimum => SelectedAction.Key == "minimum";

    public string QuantityLabel => SelectedAction.Key switch
    {
        "entry" => "Quantidade recebida",
        "loss" => "Quantidade perdida",
        "count" => "Quantidade contada",
        _ => "Estoque mínimo"
    };

    public string ReasonLabel => IsLoss ? "Motivo (obrigatório)" : "Observação (opcional)";

    public string ApplyText => SelectedAction.Key switch
    {
        "entry" => "Registrar entrada",
        "loss" => "Registrar perda",
        "count" => "Registrar contagem",
        _ => "Salvar mínimo"
    };

    [ObservableProperty] private string quantityText = null!;
    [ObservableProperty] private string costText = null!;
    [ObservableProperty] private string reasonText = null!;

    /// <summary>
    /// Reevaluated when SelectedLevel changes through the NotifyCanExecuteChangedFor attribute on
    /// selectedLevel.
    /// </summary>
    private bool CanApplyAction() => CanManage && SelectedLevel is not null;

    [RelayCommand(CanExecute = nameof(CanApplyAction))]
    private async Task ApplyActionAsync()
    {
        if (SelectedLevel is not { } level)
        {
            return;
        }
        // Quantity is parsed for every action before branching, and a parse error is reported
        // under the current action's label.
        if (!QuantityInput.TryParse(QuantityText, out var quantity, out var quantityError))
        {
            ErrorMessage = $"{QuantityLabel}: {quantityError}";
            return;
        }
        // A blank reason becomes null; only the loss branch rejects null.
        var reason = string.IsNullOrWhiteSpace(ReasonText) ? null : ReasonText.Trim();
        StockLevelResponse? updated = null;
        bool ok;

        switch (SelectedAction.Key)
        {
            case "entry":
            {
                // Entry and loss demand a positive quantity here; count and minimum pass the
                // parsed value on without a sign check.
                if (quantity <= 0)
                {
                    ErrorMessage = "A quantidade recebida precisa ser maior que zero.";
                    return;
                }
                long? costCents = null;
                // Cost is optional; leaving it blank sends null costCents.
                if (!string.IsNullOrWhiteSpace(CostText))
                {
                    if (!MoneyInput.TryParseCents(CostText, out var cents, out var costError))
                    {
                        ErrorMessage = $"Custo: {costError}";
                        return;
                    }
                    costCents = cents;
                }
                // The same request object goes to RunIdempotentAsync together with _entry, and the
                // lambda forwards the key it receives to the API.
                var request = new StockEntryRequest(level.IngredientId, quantity, costCents, reason);
                ok = await this.RunIdempotentAsync(_entry, request,
                    async key => updated = await _api.AddStockEntryAsync(request, key),
                    "Não foi possível confirmar a entrada. Registre novamente: ela não será contada duas vezes.");
                break;
            }
            case "loss":
                if (quantity <= 0)
                {
                    ErrorMessage = "A quantidade perdida precisa ser maior que zero.";
                    return;
                }
                if (reason is null)
                {
                    ErrorMessage = "Informe o motivo da perda (ex.: vencido, derrubado).";
                    return;
                }
                ok = await RunAsync(async () => updated = await _api.AddStockLossAsync(new StockLossRequest(level.IngredientId, quantity, reason)), clearInfo: true);
                break;
            case "count":
                ok = await RunAsync(async () => updated = await _api.AddStockCountAsync(new StockCountRequest(level.IngredientId, quantity, reason)), clearInfo: true);
                break;
            default:
                ok = await RunAsync(async () => updated = await _api.SetStockMinimumAsync(level.IngredientId, new StockMinimumRequest(quantity)), clearInfo: true);
                break;
        }

        // updated is set only if the API call finished, so a failed run leaves the list and inputs
        // untouched.
        if (ok && updated is not null)
        {
            // Read before ApplyLevel replaces the level, so the count message can show the old and
            // the new quantity side by side.
            var before = level.QuantityText;
            ApplyLevel(updated);
            InfoMessage = SelectedAction.Key switch
            {
                "entry" => $"Entrada registrada: {updated.Name} agora com {QuantityInput.WithUnit(updated.Quantity, updated.Unit)}.",
                "loss" => $"Perda registrada: {updated.Name} agora com {QuantityInput.WithUnit(updated.Quantity, updated.Unit)}.",
                "count" => $"Contagem registrada: {updated.Name} de {before} para {QuantityInput.WithUnit(updated.Quantity, updated.Unit)} (diferença lançada como ajuste).",
                _ => $"Mínimo de {updated.Name}: {QuantityInput.WithUnit(updated.MinimumQuantity, updated.Unit)}."
            };
            // After saving a minimum the quantity field keeps the value just saved, matching what
            // the minimum action prefills.
            if (SelectedAction.Key != "minimum")
            {
                QuantityText = string.Empty;
                CostText = string.Empty;
                ReasonText = string.Empty;
            }
            await LoadMovementsAsync(updated.IngredientId);
        }
    }

    private async Task LoadMovementsAsync(Guid ingredientId)
    {
        try
        {
            var movements = await _api.GetStockMovementsAsync(ingredientId, 100);
            // After the await the selection may point to another ingredient; the stale response is
            // discarded so it cannot overwrite that ingredient's list.
            if (SelectedLevel?.IngredientId != ingredientId)
            {
                return;
            }
            Movements.Clear();
            // Newest movement first.
            foreach (var movement in movements.OrderByDescending(m => m.CreatedAt))
            {
                Movements.Add(new StockMovementRowViewModel(movement));
            }
        }
        catch (Exception exception) when (exception is ApiException or ServerUnreachableException)
        {
            // ??= keeps an earlier error; an API error body's message is preferred over the
            // exception text.
            ErrorMessage ??= $"Movimentações indisponíveis: {(exception as ApiException)?.Body.Message ?? exception.Message}";
        }
    }

    // ---------- ingrediente ----------

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IngredientFormTitle))]
    private Guid? editingIngredientId;

    public string IngredientFormTitle => EditingIngredientId is null ? "Novo ingrediente" : "Editar ingrediente";

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveIngredientCommand))]
    private string ingredientName = null!;

    [ObservableProperty] private string ingredientUnit = null!;
    [ObservableProperty] private bool ingredientActive;

    /// <summary>
    /// Derived from IngredientUnit, so every writer of IngredientUnit raises change notification
    /// for SelectedUnit by hand; a null set is ignored.
    /// </summary>
    public UnitOption? SelectedUnit
    {
        get => Units.FirstOrDefault(u => u.Code == IngredientUnit);
        set
        {
            if (value is not null)
            {
                IngredientUnit = value.Code;
                OnPropertyChanged();
            }
        }
    }

    partial void OnSelectedLevelChanged(StockLevelRowViewModel? value)
    {
        if (_reselecting)
        {
            return;
        }
        QuantityText = string.Empty;
        CostText = string.Empty;
        ReasonText = string.Empty;
        // Na ação de mínimo, a quantidade já vem preenchida com o atual.
        if (value is not null)
        {
            if (SelectedAction.Key == "minimum")
            {
                // Prefilled so the minimum action starts from the current value instead of zero.
                QuantityText = QuantityInput.Format(value.Level.MinimumQuantity);
            }
            // Not awaited; LoadMovementsAsync catches API and connectivity errors itself.
            _ = LoadMovementsAsync(value.IngredientId);
            // Selecting a row puts the ingredient form into edit mode for that ingredient.
            EditIngredient(value);
        }
        else
        {
            Movements.Clear();
        }
    }

    partial void OnSelectedActionChanged(StockActionOption value)
    {
        // Switching to minimum prefills the selected ingredient's current minimum; any other
        // action starts with an empty quantity.
        QuantityText = value.Key == "minimum" && SelectedLevel is { } level
            ? QuantityInput.Format(level.Level.MinimumQuantity)
            : string.Empty;
    }

    private void EditIngredient(StockLevelRowViewModel level)
    {
        EditingIngredientId = level.IngredientId;
        IngredientName = level.Name;
        IngredientUnit = level.Level.Unit;
        IngredientActive = level.Level.Active;
        // IngredientUnit's notification does not cover SelectedUnit, so the picker is told
        // separately.
        OnPropertyChanged(nameof(SelectedUnit));
    }

    [RelayCommand]
    private void NewIngredient()
    {
        // Clearing the selection runs OnSelectedLevelChanged, which empties the action inputs and
        // the movement list before the form is reset.
        SelectedLevel = null;
        EditingIngredientId = null;
        IngredientName = string.Empty;
        IngredientUnit = "KG";
        IngredientActive = true;
        OnPropertyChanged(nameof(SelectedUnit));
    }

    private bool CanSaveIngredient() => CanManage && !string.IsNullOrWhiteSpace(IngredientName);

    [RelayCommand(CanExecute = nameof(CanSaveIngredient))]
    private async Task SaveIngredientAsync()
    {
        // Trimmed name; CanSaveIngredient has already ruled out a blank one.
        var request = new IngredientRequest(IngredientName.Trim(), IngredientUnit, IngredientActive);
        IngredientResponse? saved = null;
        // Updates when a form is in edit mode, otherwise creates.
        var ok = await RunAsync(async () => saved = EditingIngredientId is { } id
            ? await _api.UpdateIngredientAsync(id, request)
            : await _api.CreateIngredientAsync(request), clearInfo: true);
        if (ok && saved is not null)
        {
            InfoMessage = $"Ingrediente \"{saved.Name}\" salvo ({UnitName(saved.Unit)}).";
            // Awaited so Levels holds the reloaded data before the saved ingredient is looked up.
            await _refresh.RequestAsync();
            SelectedLevel = Levels.FirstOrDefault(l => l.IngredientId == saved.Id);
            // Ingrediente ainda sem movimento não aparece na lista: ativa o formulário de edição.
            if (SelectedLevel is null)
            {
                // Keeps the form bound to the saved id, so the next save updates it instead of
                // creating another ingredient.
                EditingIngredientId = saved.Id;
            }
        }
    }

    // ---------- tempo real e recarga ----------

    public Task LoadAsync() => _refresh.RequestAsync();

    public Task ResyncAsync() => _refresh.RequestAsync();

    /// <summary>Outros PDVs movimentam o estoque: recarrega sem pular a seleção.</summary>
    public void OnRealtimeMessage(RealtimeMessage message)
    {
        // A null EventType yields null, which is not equal to true, so the message is ignored.
        if (message.EventType?.StartsWith("stock.", StringComparison.Ordinal) == true)
        {
            _ = _refresh.RequestAsync();
        }
    }

    [RelayCommand]
    private Task RefreshAsync() => _refresh.RequestAsync();

    private async Task RefreshCoreAsync()
    {
        // An exception from GetStockLevelsAsync is raised before Clear, so the previous list stays
        // on screen.
        await RunAsync(async () =>
        {
            var levels = await _api.GetStockLevelsAsync();
            _levels.Clear();
            _levels.AddRange(levels);
            ApplyFilter();
        }, clearInfo: false);
        // Only a selection that survived the rebuild gets its movements reloaded.
        if (SelectedLevel is { } current)
        {
            await LoadMovementsAsync(current.IngredientId);
        }
    }

    /// <summary>
    /// Known codes get a readable name, null or empty shows a dash, and any other code is shown as
    /// it is.
    /// </summary>
    public static string UnitName(string unit) => unit switch
    {
        "KG" => "quilograma (kg)",
        "G" => "grama (g)",
        "L" => "litro (L)",
        "ML" => "mililitro (ml)",
        "UN" => "unidade (un)",
        null or "" => "—",
        _ => unit
    };
}
