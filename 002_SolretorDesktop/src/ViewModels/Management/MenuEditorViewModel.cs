/*
 * Manages one unit's menu. It loads categories, products, production stations and ingredients from
 * the API. It edits a product's catalog data, recipe, variations and modifier groups, and it sets
 * the price, availability and station for this unit. Selecting a product fetches its detail in the
 * background, and ApplyDetail copies that detail into the form fields. Each save runs through
 * RunAsync and then reloads with clearInfo false, so the success message survives the reload.
 * Money and quantity fields stay as text until a save parses them, and any parse failure goes to
 * ErrorMessage.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Solretor.Contracts;
using Solretor.Desktop.Services;

namespace Solretor.Desktop.ViewModels.Management;

public sealed partial class MenuEditorViewModel : ViewModelBase, IPageViewModel
{
    public const string AuditNote =
        "Preço, disponibilidade e estação nesta unidade ficam registrados na auditoria, com o valor anterior.";

    public const string RecipeNote =
        "Ao enviar um item para produção, os ingredientes da ficha técnica saem do estoque. " +
        "Se o item for cancelado antes de a cozinha começar, eles voltam ao estoque.";

    private readonly ApiClient _api;
    /// <summary>
    /// Availability as ApplyDetail last set it. SaveUnitSettingAsync sends availability only when
    /// the checkbox differs from this value, and sends null otherwise.
    /// </summary>
    private bool _loadedAvailable;

    /// <summary>
    /// The unit name is read once here and never changes. The text form fields start as empty
    /// strings so that no non-nullable property is null before the first load.
    /// </summary>
    public MenuEditorViewModel(ApiClient api, UserContext context)
    {
        _api = api;
        UnitName = context.Unit.Name;
        CategoryName = string.Empty;
        Sku = string.Empty;
        ProductName = string.Empty;
        Description = string.Empty;
        PriceText = string.Empty;
        UnitPriceText = string.Empty;
    }

    public string Title => "Cardápio";

    public string UnitName { get; }

    public ObservableCollection<CategoryResponse> Categories { get; } = new();
    /// <summary>
    /// Both station lists hold the same StationOption instances for active stations. They differ
    /// only in their first entry, which has a null Id and Code and carries a different label in
    /// each list.
    /// </summary>
    public ObservableCollection<StationOption> StationOptions { get; } = new();
    public ObservableCollection<StationOption> DefaultStationOptions { get; } = new();
    public ObservableCollection<MenuProductRowViewModel> Products { get; } = new();
    public ObservableCollection<IngredientResponse> Ingredients { get; } = new();
    public ObservableCollection<RecipeRowViewModel> RecipeRows { get; } = new();
    public ObservableCollection<VariationInputViewModel> Variations { get; } = new();
    public ObservableCollection<ModifierGroupInputViewModel> Groups { get; } = new();

    /// <summary>
    /// Falha de carregar a lista de ingredientes/fichas técnicas. Separado do
    /// <c>ErrorMessage</c> geral para não derrubar o cardápio inteiro: a ficha
    /// técnica fica indisponível, mas categorias e produtos continuam.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasIngredientsError))]
    public partial string? IngredientsError { get; set; }

    public bool HasIngredientsError => !string.IsNullOrEmpty(IngredientsError);

    /// <summary>
    /// Page entry point. The whole reload runs inside RunAsync, so a failure in categories,
    /// products or stations goes to the shared error handling.
    /// </summary>
    public Task LoadAsync() => RunAsync(ReloadAsync);

    private async Task ReloadAsync()
    {
        // The three requests start together. WhenAll finishes before any .Result is read, so those
        // reads do not block.
        var categoriesTask = _api.GetCategoriesAsync();
        var productsTask = _api.GetProductsAsync();
        var stationsTask = _api.GetStationsAsync();
        await Task.WhenAll(categoriesTask, productsTask, stationsTask);

        // The selected Id is saved before Clear so the same category can be selected again.
        // Otherwise the first category is used, or null when the list is empty.
        var selectedCategory = SelectedCategory?.Id;
        Categories.Clear();
        foreach (var category in categoriesTask.Result
                     .OrderBy(c => c.DisplayOrder).ThenBy(c => c.Name))
        {
            Categories.Add(category);
        }
        SelectedCategory = Categories.FirstOrDefault(c => c.Id == selectedCategory)
            ?? Categories.FirstOrDefault();

        // The default station is matched by Code. If it is missing, index 0 is used, which is
        // always the "Sem estação padrão" entry added just below.
        var defaultCode = DefaultStation?.Code;
        StationOptions.Clear();
        DefaultStationOptions.Clear();
        StationOptions.Add(new StationOption(null, null, "Padrão do produto"));
        DefaultStationOptions.Add(new StationOption(null, null, "Sem estação padrão"));
        // Inactive stations are left out. A product whose default or unit station is inactive
        // therefore shows the first option in the list.
        foreach (var station in stationsTask.Result.Where(s => s.Active).OrderBy(s => s.DisplayOrder))
        {
            var option = new StationOption(station.Id, station.Code, $"{station.Code} — {station.Name}");
            StationOptions.Add(option);
            DefaultStationOptions.Add(option);
        }
        DefaultStation = DefaultStationOptions.FirstOrDefault(s => s.Code == defaultCode)
            ?? DefaultStationOptions[0];

        // Mesmo padrão das categorias: tentar re-selecionar pelo Id evita que um
        // recarregamento apague o item em edição da lista.
        var selectedProduct = SelectedProduct?.Id;
        Products.Clear();
        foreach (var product in productsTask.Result
                     .OrderBy(p => p.CategoryName).ThenBy(p => p.Name))
        {
            Products.Add(new MenuProductRowViewModel(product));
        }
        // There is no fallback here. If the product being edited no longer exists, nothing is
        // selected.
        SelectedProduct = Products.FirstOrDefault(p => p.Id == selectedProduct);

        // Ingredients load last and handle their own errors, so a failure here leaves the lists
        // already rebuilt above in place.
        await LoadIngredientsAsync();
    }

    /// <summary>
    /// Only ApiException is caught here. Other exceptions pass up to the caller's RunAsync.
    /// </summary>
    private async Task LoadIngredientsAsync()
    {
        try
        {
            var ingredients = await _api.GetIngredientsAsync();
            Ingredients.Clear();
            // Only active ingredients are kept, sorted by name without regard to case under the
            // current culture.
            foreach (var ingredient in ingredients.Where(i => i.Active).OrderBy(i => i.Name,
                         StringComparer.CurrentCultureIgnoreCase))
            {
                Ingredients.Add(ingredient);
            }
            IngredientsError = null;
            // Existing recipe rows are rebound to the new Ingredients list so their choices track
            // the reloaded items.
            foreach (var row in RecipeRows)
            {
                row.Rebind(Ingredients);
            }
        }
        catch (ApiException exception)
        {
            // The previous Ingredients list is not cleared. The recipe editor keeps whatever
            // loaded last, and this message is shown next to it.
            IngredientsError = "Ficha técnica indisponível: " + exception.Body.Message;
        }
    }

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(CreateCategoryCommand))]
    public partial string CategoryName { get; set; }

    private bool CanCreateCategory() => !string.IsNullOrWhiteSpace(CategoryName);

    [RelayCommand(CanExecute = nameof(CanCreateCategory))]
    private async Task CreateCategoryAsync()
    {
        // The lambda assigns created, so it is non-null only when the API call itself completed.
        CategoryResponse? created = null;
        if (await RunAsync(async () =>
                created = await _api.CreateCategoryAsync(new CategoryRequest(CategoryName.Trim()))) && created is not null)
        {
            InfoMessage = $"Categoria \"{created.Name}\" criada.";
            CategoryName = string.Empty;
            // clearInfo is false so the message set above is not wiped by the reload.
            await RunAsync(ReloadAsync, clearInfo: false);
            // Selecting the new category by Id after the reload gives the user a category to file
            // new products under right away.
            SelectedCategory = Categories.FirstOrDefault(c => c.Id == created.Id);
        }
    }

    /// <summary>
    /// Null means create mode and a value means edit mode. The titles, the button text and whether
    /// a recipe can be saved all follow this value.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsEditMode), nameof(IsCreateMode), nameof(ProductFormTitle), nameof(SaveProductText))]
    [NotifyCanExecuteChangedFor(nameof(SaveRecipeCommand))]
    public partial Guid? EditingProductId { get; set; }

    /// <summary>
    /// Novo produto: após salvar, a grade permanece para criar o próximo.
    /// Ao selecionar um produto na lista, o formulário vira edição de catálogo.
    /// </summary>
    public bool IsCreateMode => !EditingProductId.HasValue;

    /// <summary>Editando um produto já salvo: a ficha técnica e os preços da unidade se aplicam.</summary>
    public bool IsEditMode => EditingProductId.HasValue;

    public string ProductFormTitle => IsEditMode ? "Editar produto" : "Novo produto";

    public string SaveProductText => IsEditMode ? "Salvar produto" : "Criar produto";

    // É o catálogo: sobrescreve, sem marcar a unidade.
    [ObservableProperty]
    public partial bool CatalogActive { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(UnitPriceStatusText), nameof(UnitAvailabilityStatusText))]
    public partial ProductDetailResponse? Detail { get; set; }

    public bool HasRecipeRows => RecipeRows.Count > 0;

    /// <summary>
    /// A null selection is ignored, so clearing the list selection does not leave edit mode.
    /// NewProduct resets EditingProductId itself.
    /// </summary>
    partial void OnSelectedProductChanged(MenuProductRowViewModel? value)
    {
        if (value is null)
        {
            return;
        }
        EditingProductId = value.Id;
        // Variations and groups are cleared because only product creation sends them.
        // UpdateProductAsync does not include them.
        Variations.Clear();
        Groups.Clear();
        // The detail loads without being awaited. LoadDetailAsync drops the response if the
        // selection changes before it arrives.
        _ = LoadDetailAsync(value.Id);
    }

    [RelayCommand]
    private void NewProduct()
    {
        // SelectedProduct is cleared first, and its change handler does nothing on null. Clearing
        // EditingProductId afterwards switches the form to create mode.
        SelectedProduct = null;
        EditingProductId = null;
        Sku = string.Empty;
        ProductName = string.Empty;
        Description = string.Empty;
        PriceText = string.Empty;
        Variations.Clear();
        Groups.Clear();
        RecipeRows.Clear();
        // HasRecipeRows is a computed property, so every change to RecipeRows must raise its
        // notification by hand.
        OnPropertyChanged(nameof(HasRecipeRows));
        DefaultStation = DefaultStationOptions.FirstOrDefault();
        CatalogActive = true;
        // Clearing Detail empties both unit status texts.
        Detail = null;
    }

    [RelayCommand]
    private void AddRecipeRow()
    {
        // Each row gets a callback that removes that row and refreshes HasRecipeRows.
        RecipeRows.Add(new RecipeRowViewModel(Ingredients, row =>
        {
            RecipeRows.Remove(row);
            OnPropertyChanged(nameof(HasRecipeRows));
        }));
        OnPropertyChanged(nameof(HasRecipeRows));
    }

    /// <summary>
    /// Monta a lista da ficha técnica do formulário. Nula quando há linha sem
    /// ingrediente ou quantidade inválida (<c>ErrorMessage</c> já preenchida).
    /// </summary>
    internal List<RecipeItemRequest>? BuildRecipe()
    {
        // Validation stops at the first bad row. With no rows, the result is an empty list rather
        // than null. SaveRecipeAsync sends that empty list to remove the recipe, and BuildProduct
        // turns it into null.
        var items = new List<RecipeItemRequest>();
        foreach (var row in RecipeRows)
        {
            var ingredient = row.SelectedIngredient;
            if (ingredient is null)
            {
                ErrorMessage = "Ficha técnica: escolha o ingrediente de cada linha (ou remova a linha).";
                return null;
            }
            if (!QuantityInput.TryParse(row.QuantityText, out var quantity, out var error))
            {
                ErrorMessage = $"Ficha técnica, {ingredient.Name}: {error}";
                return null;
            }
            // A quantity can parse and still be rejected. For example, "0" parses but fails this
            // check with the message about being greater than zero.
            if (quantity <= 0)
            {
                ErrorMessage = $"Ficha técnica, {ingredient.Name}: a quantidade precisa ser maior que zero.";
                return null;
            }
            items.Add(new RecipeItemRequest(ingredient.Id, quantity));
        }
        return items;
    }

    /// <summary>
    /// This is re-evaluated whenever EditingProductId changes, through the attribute on that
    /// property.
    /// </summary>
    private bool CanSaveRecipe() => IsEditMode;

    [RelayCommand(CanExecute = nameof(CanSaveRecipe))]
    private async Task SaveRecipeAsync()
    {
        // The method stops if there is no product being edited or if any recipe row fails
        // validation. BuildRecipe has already set ErrorMessage in the second case.
        if (EditingProductId is not { } productId || BuildRecipe() is not { } items)
        {
            return;
        }
        RecipeResponse? saved = null;
        if (await RunAsync(async () =>
                saved = await _api.SaveRecipeAsync(productId, new RecipeRequest(items))) && saved is not null)
        {
            // The rows are rebuilt from the server's response, so the form shows what was actually
            // stored.
            ApplyRecipe(saved);
            // A response with no items means the recipe was removed.
            InfoMessage = saved.Items.Count == 0
                ? $"Ficha técnica de {saved.ProductName} removida."
                : $"Ficha técnica de {saved.ProductName} salva ({saved.Items.Count} ingrediente(s)).";
        }
    }

    private async Task LoadDetailAsync(Guid productId)
    {
        // Old rows and Detail are cleared before the request so data from the previous product is
        // not shown while the new one loads.
        RecipeRows.Clear();
        OnPropertyChanged(nameof(HasRecipeRows));
        Detail = null;
        ProductDetailResponse detail;
        try
        {
            detail = await _api.GetProductDetailAsync(productId);
        }
        catch (Exception exception) when (exception is ApiException or ServerUnreachableException)
        {
            ErrorMessage = "Não foi possível carregar o produto: "
                           + ((exception as ApiException)?.Body.Message ?? exception.Message);
            return;
        }
        // Example: the user selects A and then B. A's response arrives after EditingProductId is
        // already B, so it is dropped and cannot overwrite B's form.
        if (EditingProductId != productId)
        {
            return;  // o usuário já mudou de produto; resposta atrasada é descartada
        }
        ApplyDetail(detail);
    }

    internal void ApplyDetail(ProductDetailResponse detail)
    {
        Detail = detail;
        // If the product's category is not in the list, the current selection is kept.
        SelectedCategory = Categories.FirstOrDefault(c => c.Id == detail.CategoryId)
            ?? SelectedCategory;
        Sku = detail.Sku;
        ProductName = detail.Name;
        Description = detail.Description ?? string.Empty;
        PriceText = MoneyInput.Format(detail.BasePriceCents);
        DefaultStation = DefaultStationOptions.FirstOrDefault(s => s.Code == detail.DefaultStationCode)
                         ??  DefaultStationOptions.FirstOrDefault();
        CatalogActive = detail.Active;
        // A null unit price means the unit follows the catalog, so the checkbox starts on.
        UseCatalogPrice = detail.UnitPriceCents is null;
        // The unit price text is pre-filled with the catalog price when the unit has none, so
        // turning off UseCatalogPrice starts from that price.
        UnitPriceText = MoneyInput.Format(detail.UnitPriceCents ?? detail.BasePriceCents);
        // Null availability means the catalog default, which is shown as available.
        UnitAvailable = detail.UnitAvailable ?? true;
        _loadedAvailable = UnitAvailable;
        // The unit station is matched by Id. A null or unknown Id falls back to the "Padrão do
        // produto" entry.
        UnitStation = StationOptions.FirstOrDefault(s => s.Id == detail.UnitProductionStationId)
            ?? StationOptions.FirstOrDefault();
        // A missing recipe is treated as an empty one, so ApplyRecipe always receives a list.
        ApplyRecipe(new RecipeResponse(
            detail.Id, detail.Name, detail.Recipe ?? Array.Empty<RecipeItemResponse>()));
    }

    private void ApplyRecipe(RecipeResponse recipe)
    {
        RecipeRows.Clear();
        foreach (var item in recipe.Items ?? Array.Empty<RecipeItemResponse>())
        {
            // Rows are built the same way as in AddRecipeRow. Each row also gets its saved
            // ingredient through Select and its quantity formatted back to text.
            var row = new RecipeRowViewModel(Ingredients, r =>
            {
                RecipeRows.Remove(r);
                OnPropertyChanged(nameof(HasRecipeRows));
            })
            {
                QuantityText = QuantityInput.Format(item.Quantity)
            };
            row.Select(item.IngredientId, item.IngredientName, item.Unit);
            RecipeRows.Add(row);
        }
        OnPropertyChanged(nameof(HasRecipeRows));
    }

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveProductCommand))]
    public partial CategoryResponse? SelectedCategory { get; set; }

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveProductCommand))]
    public partial string Sku { get; set; }

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveProductCommand))]
    public partial string ProductName { get; set; }

    [ObservableProperty]
    public partial string? Description { get; set; }

    [ObservableProperty]
    public partial string PriceText { get; set; }

    // São strings justamente para guardar o que o usuário digitou mesmo quando
    // não parseia, e mostrar o erro nesta tela em vez de falhar com uma exceção.

    [ObservableProperty]
    public partial StationOption? DefaultStation { get; set; }

    [RelayCommand]
    private void AddVariation()
    {
        Variations.Add(new VariationInputViewModel(variation => Variations.Remove(variation)));
    }

    [RelayCommand]
    private void AddGroup()
    {
        Groups.Add(new ModifierGroupInputViewModel(group => Groups.Remove(group)));
    }

    /// <summary>
    /// The price is not checked here. It is parsed only when the save runs.
    /// </summary>
    private bool CanSaveProduct()
        => SelectedCategory is not null
           && !string.IsNullOrWhiteSpace(Sku)
           && !string.IsNullOrWhiteSpace(ProductName);

    [RelayCommand(CanExecute = nameof(CanSaveProduct))]
    private async Task SaveProductAsync()
    {
        // Edit mode sends catalog fields only. The recipe is saved separately through
        // SaveRecipeAsync.
        if (EditingProductId is { } productId)
        {
            await UpdateProductAsync(productId);
            return;
        }
        if (BuildProduct() is not { } product)
        {
            return;  // ErrorMessage já descreve a falha de validação em tela
        }
        ProductResponse? created = null;
        if (await RunAsync(async () =>
                created = await _api.CreateProductAsync(product)) && created is not null)
        {
            // The ingredient count comes from the request that was sent. It is mentioned only when
            // the product was created with a recipe.
            InfoMessage = $"Produto \"{created.Name}\" criado por {Money.Format(created.PriceCents)}."
                          + (product.Ingredients is { Count: > 0 } recipe
                              ? $" Ficha técnica com {recipe.Count} ingrediente(s)."
                              : string.Empty);
            // The form is reset before the reload. With no product selected, the reload then
            // selects nothing and the form stays in create mode.
            NewProduct();
            await RunAsync(ReloadAsync, clearInfo: false);
        }
    }

    private async Task UpdateProductAsync(Guid productId)
    {
        // This uses the same parse as creation, but the error prefix names the catalog price.
        if (!MoneyInput.TryParseCents(PriceText, out var basePrice, out var priceError))
        {
            ErrorMessage = "Preço de catálogo: " + priceError;
            return;
        }
        // The category is assumed to be present because CanSaveProduct requires one. A blank
        // description is sent as null.
        var request = new ProductUpdateRequest(
            SelectedCategory!.Id,
            Sku.Trim(),
            ProductName.Trim(),
            string.IsNullOrWhiteSpace(Description) ? null : Description.Trim(),
            basePrice,
            DefaultStation?.Code,
            CatalogActive);
        ProductResponse? updated = null;
        if (await RunAsync(async () =>
                updated = await _api.UpdateProductAsync(productId, request)) && updated is not null)
        {
            InfoMessage = $"Produto \"{updated.Name}\" atualizado.";
            await RunAsync(ReloadAsync, clearInfo: false);
            // The product is selected again by Id after the reload, because the reload rebuilds
            // the whole product list.
            SelectedProduct = Products.FirstOrDefault(p => p.Id == updated.Id);
        }
    }

    /// <summary>
    /// Monta o body de criação. Preço vai em cents inteiros; linhas com nome
    /// vazio são desconsideradas em vez de invalidar o formulário inteiro.
    /// </summary>
    internal ProductRequest? BuildProduct()
    {
        // Validation runs in this order: price, variations, groups, then recipe. The first failure
        // sets ErrorMessage and returns null.
        if (!MoneyInput.TryParseCents(PriceText, out var basePrice, out var priceError))
        {
            ErrorMessage = "Preço: " + priceError;
            return null;
        }
        var variations = new List<VariationRequest>();
        // A blank delta counts as zero. The sort order is the position among the kept rows only.
        // Example: rows named "P", blank and "G" give P order 0 and G order 1.
        foreach (var variation in Variations.Where(v => !string.IsNullOrWhiteSpace(v.Name)))
        {
            if (!Solretor.Desktop.Services.MoneyInput.TryParseSignedCents(
                    string.IsNullOrWhiteSpace(variation.DeltaText) ? "0" : variation.DeltaText,
                    out var delta, out var deltaError))
            {
                ErrorMessage = $"Variação {variation.Name}: {deltaError}";
                return null;
            }
            variations.Add(new VariationRequest(variation.Name.Trim(), delta, variations.Count));
        }
        var groups = new List<ModifierGroupRequest>();
        foreach (var group in Groups.Where(g => !string.IsNullOrWhiteSpace(g.Name)))
        {
            var options = new List<OptionRequest>();
            // Options follow the same rules as variations, and their order is numbered within
            // their own group.
            foreach (var option in group.Options.Where(o => !string.IsNullOrWhiteSpace(o.Name)))
            {
                if (!Solretor.Desktop.Services.MoneyInput.TryParseSignedCents(
                        string.IsNullOrWhiteSpace(option.DeltaText) ? "0" : option.DeltaText,
                        out var delta, out var deltaError))
                {
                    ErrorMessage = $"{group.Name} / {option.Name}: {deltaError}";
                    return null;
                }
                options.Add(new OptionRequest(option.Name.Trim(), delta, options.Count));
            }
            // An empty minimum becomes 0 and an empty maximum becomes 1.
            groups.Add(new ModifierGroupRequest(
                group.Name.Trim(),
                (int)group.MinInput.GetValueOrDefault(),
                (int)group.MaxInput.GetValueOrDefault(1),
                group.Required,
                groups.Count,
                options));
        }
        var recipe = BuildRecipe();
        if (recipe is null)
        {
            return null;  // ErrorMessage já descreve a linha da ficha técnica inválida
        }
        // A new product is always created active. Empty variation, group and recipe lists are sent
        // as null.
        return new ProductRequest(
            SelectedCategory!.Id,
            Sku.Trim(),
            ProductName.Trim(),
            string.IsNullOrWhiteSpace(Description) ? null : Description.Trim(),
            basePrice,
            DefaultStation?.Code,
            true,
            variations.Count > 0 ? variations : null,
            groups.Count > 0 ? groups : null,
            recipe.Count > 0 ? recipe : null);
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelectedProduct), nameof(UnitSettingTitle))]
    [NotifyCanExecuteChangedFor(nameof(SaveUnitSettingCommand))]
    public partial MenuProductRowViewModel? SelectedProduct { get; set; }

    public bool HasSelectedProduct => SelectedProduct is not null;

    /// <summary>
    /// The title uses the selected product's name, or a generic label when nothing is selected.
    /// </summary>
    public string UnitSettingTitle => SelectedProduct is null
        ? "Preço e disponibilidade em " + UnitName
        : SelectedProduct.Name + " em " + UnitName;

    /// <summary>
    /// Preço da unidade em texto. Com <c>UseCatalogPrice</c> ligado, é ignorado
    /// e a unidade volta a seguir o catálogo, que é o que o preço nulo significa.
    /// </summary>
    [ObservableProperty]
    public partial string UnitPriceText { get; set; }

    [ObservableProperty]
    public partial bool UseCatalogPrice { get; set; }

    /// <summary>Disponibilidade desta unidade: um produto pode ser vendido em um lugar e não em outro.</summary>
    [ObservableProperty]
    public partial bool UnitAvailable { get; set; }

    [ObservableProperty]
    public partial StationOption? UnitStation { get; set; }

    /// <summary>
    /// These texts reflect the loaded Detail, not unsaved edits. For example, with a unit price and
    /// a catalog price, both values are shown.
    /// </summary>
    public string UnitPriceStatusText => Detail is null ? string.Empty :
        Detail.UnitPriceCents is { } unitPrice
            ? $"Preço próprio desta unidade: {Money.Format(unitPrice)} (catálogo: {Money.Format(Detail.BasePriceCents)})"
            : "Segue o catálogo: " + Money.Format(Detail.BasePriceCents);

    /// <summary>
    /// Null availability means the unit has no override and follows the catalog.
    /// </summary>
    public string UnitAvailabilityStatusText => Detail is null ? string.Empty :
        Detail.UnitAvailable switch
        {
            null => "Disponibilidade: segue o catálogo",
            true => "Disponível por ajuste desta unidade",
            false => "Indisponível por ajuste desta unidade",
        };

    private bool CanSaveUnitSetting() => SelectedProduct is not null;

    [RelayCommand(CanExecute = nameof(CanSaveUnitSetting))]
    private async Task SaveUnitSettingAsync()
    {
        if (SelectedProduct is not { } product)
        {
            return;
        }
        // A null price asks the server to return this unit to the catalog price. The message shown
        // after saving depends on it.
        long? price = null;
        if (!UseCatalogPrice)
        {
            if (!MoneyInput.TryParseCents(UnitPriceText, out var parsed, out var error))
            {
                ErrorMessage = "Preço na unidade: " + error;
                return;
            }
            price = parsed;
        }
        var request = new UnitSettingRequest(
            product.Id,
            price,
            UnitAvailable == _loadedAvailable ? null : UnitAvailable,
            UnitStation?.Id);
        ProductResponse? updated = null;
        if (await RunAsync(async () =>
                updated = await _api.UpdateUnitSettingAsync(request)) && updated is not null)
        {
            InfoMessage = price is null
                ? $"{updated.Name} voltou ao preço do catálogo ({Money.Format(updated.PriceCents)}) nesta unidade. Alteração registrada na auditoria."
                : $"{updated.Name}: {Money.Format(updated.PriceCents)} nesta unidade. Alteração registrada na auditoria.";
            // The reload and the selection by Id refresh Detail, and with it the status texts
            // above.
            await RunAsync(ReloadAsync, clearInfo: false);
            SelectedProduct = Products.FirstOrDefault(p => p.Id == updated.Id);
        }
    }
}
