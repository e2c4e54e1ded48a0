/*
 * Builds the whole menu-editor screen in code: a banner strip above three columns that hold the
 * product list, the product form and the recipe panel. BuildLayout creates every control and
 * attaches string-path bindings through BindPath, so each value resolves against the view's
 * DataContext. It also registers twelve key controls by name through Named into one NameScope,
 * which is attached to the view at the end. The small static helpers supply labels, section
 * dividers and per-item text templates that BuildLayout reuses. Many parts toggle on paired
 * view-model flags, such as HasSelectedProduct and its negation or IsCreateMode and IsEditMode, so
 * the same form serves both creating and editing a product.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Solretor.Contracts;
using Solretor.Desktop.Controls;
using Solretor.Desktop.Services;
using Solretor.Desktop.ViewModels.Management;

namespace Solretor.Desktop.Views.Management
{
    public partial class MenuEditorView : UserControl
    {
        /// <summary>
        /// Creates the entire visual tree in one pass and assigns it to Content. Any control that
        /// is added, renamed or moved must be changed here. The order of children inside each
        /// DockPanel matters, as noted below.
        /// </summary>
        private void BuildLayout()
        {
            // Named controls are gathered in this local scope first. The scope is attached to the
            // view only after the tree is finished, so lookups by name see the complete set.
            var nameScope = new NameScope();
            // BeginInit defers the view's initialization until the matching EndInit at the end of
            // the method, so the Initialized notification comes once, after the whole tree exists.
            // The two calls must stay paired.
            BeginInit();

            // Row 0 is Auto, so it takes exactly the height of the banners. Row 1 is star and gets
            // all the remaining height for the three panels.
            var rootGrid = new Grid { RowDefinitions = new RowDefinitions("Auto,*") };
            Content = rootGrid;

            // Message banners
            var banners = new StackPanel();
            Grid.SetRow(banners, 0);
            rootGrid.Children.Add(banners);

            // Both banners bind with no explicit source, so they read ErrorMessage and InfoMessage
            // from the DataContext the view inherits. The error banner is added first and sits
            // above the notice.
            var errorBanner = new MessageBanner { Kind = BannerKind.Error };
            BindPath(errorBanner, MessageBanner.TextProperty, "ErrorMessage");
            banners.Children.Add(errorBanner);

            var noticeBanner = new MessageBanner { Kind = BannerKind.Success };
            BindPath(noticeBanner, MessageBanner.TextProperty, "InfoMessage");
            banners.Children.Add(noticeBanner);

            // Five columns: 290 for the product list, an 8-pixel gap, star for the form, another
            // 8-pixel gap, and 400 for the recipe. At 1200 wide the form gets 1200 - 290 - 8 - 8 -
            // 400 = 494. Only the form column shrinks as the window narrows, and columns 1 and 3
            // hold no child.
            var bodyGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("290,8,*,8,400") };
            Grid.SetRow(bodyGrid, 1);
            rootGrid.Children.Add(bodyGrid);

            // Product list
            var productPanel = new Border();
            Grid.SetColumn(productPanel, 0);
            productPanel.Classes.Add("panel");
            bodyGrid.Children.Add(productPanel);

            var productDock = new DockPanel();
            productPanel.Child = productDock;

            // DockPanel lets its last child fill the leftover space, so in each DockPanel here the
            // docked children are added before the filling one. The head sits on top, and the
            // list, added last, fills the rest.
            var productHead = new Border();
            productHead.Classes.Add("panelHead");
            DockPanel.SetDock(productHead, Dock.Top);
            productDock.Children.Add(productHead);

            var productHeadDock = new DockPanel();
            productHead.Child = productHeadDock;

            // Docked right and added before the title, so the title, added last, fills the width
            // to its left.
            var newProductButton = new Button { Content = "Novo produto" };
            DockPanel.SetDock(newProductButton, Dock.Right);
            newProductButton.Classes.Add("ghost");
            BindPath(newProductButton, Button.CommandProperty, "NewProductCommand");
            AutomationProperties.SetName(newProductButton, "Novo produto");
            productHeadDock.Children.Add(newProductButton);

            var productsTitle = CreateEyebrow("Produtos");
            productsTitle.VerticalAlignment = VerticalAlignment.Center;
            productHeadDock.Children.Add(productsTitle);

            // SelectedItem binds both ways by default, so picking a row pushes the product into
            // SelectedProduct, and a selection set by the view model shows here.
            var productList = Named(nameScope, "ProductList", new ListBox());
            BindPath(productList, ItemsControl.ItemsSourceProperty, "Products");
            BindPath(productList, SelectingItemsControl.SelectedItemProperty, "SelectedProduct");
            AutomationProperties.SetName(productList, "Produtos");
            // The template ignores its arguments and builds a fresh control from
            // CreateProductRowItem for each item. That control's bindings then resolve against the
            // row's MenuProductRowViewModel.
            productList.ItemTemplate = new FuncDataTemplate<MenuProductRowViewModel>((_, _) => CreateProductRowItem());
            productDock.Children.Add(productList);

            // Product form
            var formPanel = new Border();
            Grid.SetColumn(formPanel, 2);
            formPanel.Classes.Add("panel");
            bodyGrid.Children.Add(formPanel);

            var formDock = new DockPanel();
            formPanel.Child = formDock;

            var formHead = new Border();
            formHead.Classes.Add("panelHead");
            DockPanel.SetDock(formHead, Dock.Top);
            formDock.Children.Add(formHead);

            var formHeadDock = new DockPanel();
            formHead.Child = formHeadDock;

            // Shows the SKU text at the right of the form head. It binds to the same Sku property
            // as the SKU box below, so it mirrors whatever value the view model holds.
            var skuHeading = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
            DockPanel.SetDock(skuHeading, Dock.Right);
            skuHeading.Classes.Add("muted");
            skuHeading.Classes.Add("num");
            BindPath(skuHeading, TextBlock.TextProperty, "Sku");
            formHeadDock.Children.Add(skuHeading);

            // The title text comes entirely from ProductFormTitle. The eyebrow class is added by
            // hand here because CreateEyebrow only sets fixed text.
            var formTitle = Named(nameScope, "ProductFormTitle", new TextBlock());
            formTitle.Classes.Add("eyebrow");
            BindPath(formTitle, TextBlock.TextProperty, "ProductFormTitle");
            formTitle.VerticalAlignment = VerticalAlignment.Center;
            formHeadDock.Children.Add(formTitle);

            // The footer is docked to the bottom before the scroll viewer is added, so the save
            // button stays in view while the form content scrolls between head and footer.
            var formFoot = new Border();
            formFoot.Classes.Add("panelFoot");
            DockPanel.SetDock(formFoot, Dock.Bottom);
            formDock.Children.Add(formFoot);

            var formFootDock = new DockPanel();
            formFoot.Child = formFootDock;

            // The label comes from SaveProductText and the action from SaveProductCommand. With a
            // bound command, the button's enabled state follows the command's CanExecute.
            var saveProductButton = Named(nameScope, "SaveProductButton", new Button());
            DockPanel.SetDock(saveProductButton, Dock.Right);
            saveProductButton.Classes.Add("primary");
            BindPath(saveProductButton, ContentControl.ContentProperty, "SaveProductText");
            BindPath(saveProductButton, Button.CommandProperty, "SaveProductCommand");
            AutomationProperties.SetName(saveProductButton, "Salvar produto");
            formFootDock.Children.Add(saveProductButton);

            // Fixed text. The 10-pixel right margin keeps the wrapped note from touching the save
            // button docked to its right.
            var auditNote = Named(nameScope, "AuditNote", new TextBlock());
            auditNote.Classes.Add("muted");
            auditNote.TextWrapping = TextWrapping.Wrap;
            auditNote.VerticalAlignment = VerticalAlignment.Center;
            auditNote.Margin = new Thickness(0, 0, 10, 0);
            auditNote.Text = "Preço, disponibilidade e estação nesta unidade ficam registrados na auditoria, com o valor anterior.";
            formFootDock.Children.Add(auditNote);

            // Horizontal scrolling is off, so the form is measured at the available width. Its
            // wrapping text and star columns then fit that width instead of growing sideways.
            var formScroll = new ScrollViewer { HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
            formDock.Children.Add(formScroll);

            var formStack = new StackPanel { Margin = new Thickness(10), Spacing = 8 };
            formScroll.Content = formStack;

            // Category 180, gap 6, SKU 120, gap 6, and the name takes the rest. At 600 wide the
            // name column gets 600 - 180 - 6 - 120 - 6 = 288.
            var identityGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("180,6,120,6,*") };
            formStack.Children.Add(identityGrid);

            var categoryStack = new StackPanel();
            Grid.SetColumn(categoryStack, 0);
            identityGrid.Children.Add(categoryStack);
            categoryStack.Children.Add(CreateFieldLabel("Categoria"));

            // The selected CategoryResponse is pushed back through SelectedCategory. Each entry is
            // drawn by a template that shows its Name.
            var categoryBox = new ComboBox();
            BindPath(categoryBox, ItemsControl.ItemsSourceProperty, "Categories");
            BindPath(categoryBox, SelectingItemsControl.SelectedItemProperty, "SelectedCategory");
            categoryBox.HorizontalAlignment = HorizontalAlignment.Stretch;
            AutomationProperties.SetName(categoryBox, "Categoria do produto");
            categoryBox.ItemTemplate = CreateTextTemplate<CategoryResponse>("Name");
            categoryStack.Children.Add(categoryBox);

            var skuStack = new StackPanel();
            Grid.SetColumn(skuStack, 2);
            identityGrid.Children.Add(skuStack);
            skuStack.Children.Add(CreateFieldLabel("SKU"));

            var skuBox = Named(nameScope, "SkuBox", new TextBox());
            BindPath(skuBox, TextBox.TextProperty, "Sku");
            // MaxLength caps how many characters can be typed into these fields: 64 for SKU, 200
            // for name, 1000 for description and 120 for a new category name.
            skuBox.MaxLength = 64;
            AutomationProperties.SetName(skuBox, "SKU");
            skuStack.Children.Add(skuBox);

            var nameStack = new StackPanel();
            Grid.SetColumn(nameStack, 4);
            identityGrid.Children.Add(nameStack);
            nameStack.Children.Add(CreateFieldLabel("Nome"));

            var nameBox = new TextBox();
            BindPath(nameBox, TextBox.TextProperty, "ProductName");
            nameBox.MaxLength = 200;
            AutomationProperties.SetName(nameBox, "Nome do produto");
            nameStack.Children.Add(nameBox);

            var descriptionStack = new StackPanel();
            formStack.Children.Add(descriptionStack);
            descriptionStack.Children.Add(CreateFieldLabel("Descrição"));

            var descriptionBox = new TextBox();
            BindPath(descriptionBox, TextBox.TextProperty, "Description");
            descriptionBox.Watermark = "Opcional";
            descriptionBox.MaxLength = 1000;
            AutomationProperties.SetName(descriptionBox, "Descrição");
            descriptionStack.Children.Add(descriptionBox);

            // Price and production
            var priceSection = CreateSectionBorder();
            formStack.Children.Add(priceSection);

            var priceStack = new StackPanel { Spacing = 8 };
            priceSection.Child = priceStack;
            priceStack.Children.Add(CreateEyebrow("Preço e produção"));

            // Four equal star columns separated by 6-pixel gaps. At 418 wide each field gets (418
            // - 3 × 6) / 4 = 100.
            var priceGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,6,*,6,*,6,*") };
            priceStack.Children.Add(priceGrid);

            var catalogPriceStack = new StackPanel();
            Grid.SetColumn(catalogPriceStack, 0);
            priceGrid.Children.Add(catalogPriceStack);
            catalogPriceStack.Children.Add(CreateFieldLabel("Preço de catálogo"));

            var catalogPriceBox = new TextBox();
            // The Money mask kind is attached through InputMask to both price boxes. The view
            // model receives the price as text in PriceText and UnitPriceText, not as a number.
            InputMask.SetKind(catalogPriceBox, MaskKind.Money);
            BindPath(catalogPriceBox, TextBox.TextProperty, "PriceText");
            catalogPriceBox.Watermark = "R$ 0,00";
            AutomationProperties.SetName(catalogPriceBox, "Preço de catálogo");
            catalogPriceStack.Children.Add(catalogPriceBox);

            var unitPriceStack = new StackPanel();
            Grid.SetColumn(unitPriceStack, 2);
            priceGrid.Children.Add(unitPriceStack);
            unitPriceStack.Children.Add(CreateFieldLabel("Preço nesta unidade"));

            var unitPriceBox = new TextBox { Watermark = "R$ 0,00" };
            InputMask.SetKind(unitPriceBox, MaskKind.Money);
            // Named is called here only to register the box. Its return value is the same box, so
            // it is not used.
            Named(nameScope, "UnitPriceBox", unitPriceBox);
            BindPath(unitPriceBox, TextBox.TextProperty, "UnitPriceText");
            // The leading ! negates the bound boolean. The unit price box is therefore disabled
            // while the use-catalog-price checkbox, bound to the same UseCatalogPrice, is checked.
            BindPath(unitPriceBox, InputElement.IsEnabledProperty, "!UseCatalogPrice");
            AutomationProperties.SetName(unitPriceBox, "Preço nesta unidade");
            unitPriceStack.Children.Add(unitPriceBox);

            var defaultStationStack = new StackPanel();
            Grid.SetColumn(defaultStationStack, 4);
            priceGrid.Children.Add(defaultStationStack);
            defaultStationStack.Children.Add(CreateFieldLabel("Estação padrão"));

            // The default station and the unit station read different option lists,
            // DefaultStationOptions and StationOptions. Both render each StationOption by its
            // Label.
            var defaultStationBox = new ComboBox();
            BindPath(defaultStationBox, ItemsControl.ItemsSourceProperty, "DefaultStationOptions");
            BindPath(defaultStationBox, SelectingItemsControl.SelectedItemProperty, "DefaultStation");
            defaultStationBox.HorizontalAlignment = HorizontalAlignment.Stretch;
            AutomationProperties.SetName(defaultStationBox, "Estação padrão");
            defaultStationBox.ItemTemplate = CreateTextTemplate<StationOption>("Label");
            defaultStationStack.Children.Add(defaultStationBox);

            var unitStationStack = new StackPanel();
            Grid.SetColumn(unitStationStack, 6);
            priceGrid.Children.Add(unitStationStack);
            unitStationStack.Children.Add(CreateFieldLabel("Estação nesta unidade"));

            var unitStationBox = new ComboBox();
            BindPath(unitStationBox, ItemsControl.ItemsSourceProperty, "StationOptions");
            BindPath(unitStationBox, SelectingItemsControl.SelectedItemProperty, "UnitStation");
            unitStationBox.HorizontalAlignment = HorizontalAlignment.Stretch;
            AutomationProperties.SetName(unitStationBox, "Estação de produção nesta unidade");
            unitStationBox.ItemTemplate = CreateTextTemplate<StationOption>("Label");
            unitStationStack.Children.Add(unitStationBox);

            // Visible only while HasSelectedProduct is true. The hint added after it binds to
            // !HasSelectedProduct, so exactly one of the two shows at a time.
            var unitSettingPanel = Named(nameScope, "UnitSettingPanel", new Border());
            unitSettingPanel.Classes.Add("card");
            BindPath(unitSettingPanel, Visual.IsVisibleProperty, "HasSelectedProduct");
            priceStack.Children.Add(unitSettingPanel);

            var unitSettingStack = new StackPanel { Spacing = 6 };
            unitSettingPanel.Child = unitSettingStack;

            var selectedProductName = new TextBlock();
            selectedProductName.Classes.Add("eyebrow");
            BindPath(selectedProductName, TextBlock.TextProperty, "UnitSettingTitle");
            selectedProductName.TextWrapping = TextWrapping.Wrap;
            unitSettingStack.Children.Add(selectedProductName);

            var unitPriceStatus = Named(nameScope, "UnitPriceStatus", new TextBlock());
            BindPath(unitPriceStatus, TextBlock.TextProperty, "UnitPriceStatusText");
            unitPriceStatus.FontWeight = FontWeight.SemiBold;
            unitPriceStatus.FontSize = 12.5;
            unitPriceStatus.TextWrapping = TextWrapping.Wrap;
            unitSettingStack.Children.Add(unitPriceStatus);

            // The three checkboxes wrap onto new lines when the form column is narrow, with 16
            // pixels between items and 4 between lines.
            var checkRow = new WrapPanel { ItemSpacing = 16, LineSpacing = 4 };
            unitSettingStack.Children.Add(checkRow);

            var useCatalogPriceBox = new CheckBox { Content = "Usar o preço do catálogo" };
            BindPath(useCatalogPriceBox, ToggleButton.IsCheckedProperty, "UseCatalogPrice");
            AutomationProperties.SetName(useCatalogPriceBox, "Usar o preço do catálogo");
            checkRow.Children.Add(useCatalogPriceBox);

            var unitAvailableBox = new CheckBox { Content = "Disponível nesta unidade" };
            BindPath(unitAvailableBox, ToggleButton.IsCheckedProperty, "UnitAvailable");
            AutomationProperties.SetName(unitAvailableBox, "Disponível nesta unidade");
            checkRow.Children.Add(unitAvailableBox);

            // Catalog activation is offered only in edit mode through IsEditMode. The two unit
            // checkboxes show whenever the panel does.
            var catalogActiveBox = Named(nameScope, "CatalogActiveBox", new CheckBox());
            catalogActiveBox.Content = "Ativo no catálogo";
            BindPath(catalogActiveBox, ToggleButton.IsCheckedProperty, "CatalogActive");
            BindPath(catalogActiveBox, Visual.IsVisibleProperty, "IsEditMode");
            AutomationProperties.SetName(catalogActiveBox, "Ativo no catálogo");
            checkRow.Children.Add(catalogActiveBox);

            var unitSettingNotice = new TextBlock();
            unitSettingNotice.Classes.Add("muted");
            BindPath(unitSettingNotice, TextBlock.TextProperty, "UnitAvailabilityStatusText");
            unitSettingNotice.TextWrapping = TextWrapping.Wrap;
            unitSettingStack.Children.Add(unitSettingNotice);

            // Runs SaveUnitSettingCommand, its own command, separate from SaveProductCommand on
            // the footer button.
            var saveUnitSettingButton = new Button { Content = "Salvar nesta unidade" };
            BindPath(saveUnitSettingButton, Button.CommandProperty, "SaveUnitSettingCommand");
            saveUnitSettingButton.HorizontalAlignment = HorizontalAlignment.Left;
            AutomationProperties.SetName(saveUnitSettingButton, "Salvar preço e disponibilidade nesta unidade");
            unitSettingStack.Children.Add(saveUnitSettingButton);

            var selectProductHint = new TextBlock();
            selectProductHint.Classes.Add("muted");
            selectProductHint.Text = "Selecione um produto na lista para ajustar preço e disponibilidade desta unidade.";
            selectProductHint.TextWrapping = TextWrapping.Wrap;
            BindPath(selectProductHint, Visual.IsVisibleProperty, "!HasSelectedProduct");
            priceStack.Children.Add(selectProductHint);

            // Variations and modifier groups
            var extrasSection = CreateSectionBorder();
            // Variations and modifier groups appear only in create mode. The note added after this
            // section binds to IsEditMode and shows in their place when editing.
            BindPath(extrasSection, Visual.IsVisibleProperty, "IsCreateMode");
            formStack.Children.Add(extrasSection);

            var extrasStack = new StackPanel { Spacing = 6 };
            extrasSection.Child = extrasStack;

            var variationsHead = new DockPanel();
            extrasStack.Children.Add(variationsHead);

            var addVariationButton = new Button { Content = "Adicionar variação" };
            DockPanel.SetDock(addVariationButton, Dock.Right);
            addVariationButton.Classes.Add("ghost");
            BindPath(addVariationButton, Button.CommandProperty, "AddVariationCommand");
            AutomationProperties.SetName(addVariationButton, "Adicionar variação");
            variationsHead.Children.Add(addVariationButton);

            var variationsTitle = CreateEyebrow("Variações (opcional)");
            variationsTitle.VerticalAlignment = VerticalAlignment.Center;
            variationsHead.Children.Add(variationsTitle);

            var variationList = new ItemsControl();
            BindPath(variationList, ItemsControl.ItemsSourceProperty, "Variations");
            // Each entry in Variations gets a freshly built row from
            // ItemTemplates.BuildVariationRow, cast to Control. The template ignores its item and
            // name-scope arguments.
            variationList.ItemTemplate = new FuncDataTemplate<VariationInputViewModel>((_, _) => (Control)ItemTemplates.BuildVariationRow(null));
            extrasStack.Children.Add(variationList);

            // The top margin of 6 adds space between the variation list and the group header, on
            // top of the stack's own spacing.
            var modifierGroupsHead = new DockPanel { Margin = new Thickness(0, 6, 0, 0) };
            extrasStack.Children.Add(modifierGroupsHead);

            var addModifierGroupButton = new Button { Content = "Adicionar grupo" };
            DockPanel.SetDock(addModifierGroupButton, Dock.Right);
            addModifierGroupButton.Classes.Add("ghost");
            BindPath(addModifierGroupButton, Button.CommandProperty, "AddGroupCommand");
            AutomationProperties.SetName(addModifierGroupButton, "Adicionar grupo de adicionais");
            modifierGroupsHead.Children.Add(addModifierGroupButton);

            var modifierGroupsTitle = CreateEyebrow("Grupos de adicionais (opcional)");
            modifierGroupsTitle.VerticalAlignment = VerticalAlignment.Center;
            modifierGroupsHead.Children.Add(modifierGroupsTitle);

            var modifierGroupList = new ItemsControl();
            BindPath(modifierGroupList, ItemsControl.ItemsSourceProperty, "Groups");
            // Each entry in Groups gets a new card from BuildOptionGroupCard.
            modifierGroupList.ItemTemplate = new FuncDataTemplate<ModifierGroupInputViewModel>((_, _) => BuildOptionGroupCard());
            extrasStack.Children.Add(modifierGroupList);

            var existingProductNote = new TextBlock();
            existingProductNote.Classes.Add("muted");
            existingProductNote.TextWrapping = TextWrapping.Wrap;
            BindPath(existingProductNote, Visual.IsVisibleProperty, "IsEditMode");
            existingProductNote.Text = "Variações e adicionais de um produto existente não são alterados aqui.";
            formStack.Children.Add(existingProductNote);

            // New category
            var categorySection = CreateSectionBorder();
            formStack.Children.Add(categorySection);

            var categorySectionStack = new StackPanel { Spacing = 6 };
            categorySection.Child = categorySectionStack;
            categorySectionStack.Children.Add(CreateEyebrow("Nova categoria"));

            // The text box takes the star width, and the button keeps its Auto width after a
            // 6-pixel gap.
            var newCategoryGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,6,Auto") };
            categorySectionStack.Children.Add(newCategoryGrid);

            var newCategoryBox = new TextBox();
            Grid.SetColumn(newCategoryBox, 0);
            BindPath(newCategoryBox, TextBox.TextProperty, "CategoryName");
            newCategoryBox.Watermark = "Nome (ex.: Sobremesas)";
            newCategoryBox.MaxLength = 120;
            AutomationProperties.SetName(newCategoryBox, "Nome da categoria");
            newCategoryGrid.Children.Add(newCategoryBox);

            var createCategoryButton = new Button { Content = "Criar categoria" };
            Grid.SetColumn(createCategoryButton, 2);
            BindPath(createCategoryButton, Button.CommandProperty, "CreateCategoryCommand");
            AutomationProperties.SetName(createCategoryButton, "Criar categoria");
            newCategoryGrid.Children.Add(createCategoryButton);

            // Recipe
            var recipePanel = Named(nameScope, "RecipePanel", new Border());
            Grid.SetColumn(recipePanel, 4);
            recipePanel.Classes.Add("panel");
            bodyGrid.Children.Add(recipePanel);

            var recipeDock = new DockPanel();
            recipePanel.Child = recipeDock;

            var recipeHead = new Border();
            recipeHead.Classes.Add("panelHead");
            DockPanel.SetDock(recipeHead, Dock.Top);
            recipeDock.Children.Add(recipeHead);

            var recipeHeadDock = new DockPanel();
            recipeHead.Child = recipeHeadDock;

            var addIngredientButton = new Button { Content = "Adicionar ingrediente" };
            DockPanel.SetDock(addIngredientButton, Dock.Right);
            addIngredientButton.Classes.Add("ghost");
            BindPath(addIngredientButton, Button.CommandProperty, "AddRecipeRowCommand");
            AutomationProperties.SetName(addIngredientButton, "Adicionar ingrediente à ficha técnica");
            recipeHeadDock.Children.Add(addIngredientButton);

            var recipeTitle = CreateEyebrow("Ficha técnica · por unidade");
            recipeTitle.VerticalAlignment = VerticalAlignment.Center;
            recipeHeadDock.Children.Add(recipeTitle);

            // Children of recipeDock go in this order: head (top), foot (bottom), info stack
            // (top), then the scroll viewer, which is added last and fills what is left. Each
            // top-docked child takes the next slot down, so the info stack appears under the head
            // even though it is added after the foot.
            var recipeFoot = new Border();
            recipeFoot.Classes.Add("panelFoot");
            DockPanel.SetDock(recipeFoot, Dock.Bottom);
            recipeDock.Children.Add(recipeFoot);

            var recipeFootStack = new StackPanel { Spacing = 6 };
            recipeFoot.Child = recipeFootStack;

            // Pairs with the save button below: this note shows in create mode and the button
            // shows in edit mode.
            var creationRecipeNote = new TextBlock();
            creationRecipeNote.Classes.Add("muted");
            creationRecipeNote.TextWrapping = TextWrapping.Wrap;
            BindPath(creationRecipeNote, Visual.IsVisibleProperty, "IsCreateMode");
            creationRecipeNote.Text = "Na criação, a ficha técnica vai junto com o produto.";
            recipeFootStack.Children.Add(creationRecipeNote);

            var saveRecipeButton = Named(nameScope, "SaveRecipeButton", new Button());
            saveRecipeButton.Classes.Add("primary");
            saveRecipeButton.Content = "Salvar ficha técnica";
            BindPath(saveRecipeButton, Button.CommandProperty, "SaveRecipeCommand");
            BindPath(saveRecipeButton, Visual.IsVisibleProperty, "IsEditMode");
            saveRecipeButton.HorizontalAlignment = HorizontalAlignment.Left;
            AutomationProperties.SetName(saveRecipeButton, "Salvar ficha técnica");
            recipeFootStack.Children.Add(saveRecipeButton);

            var recipeInfoStack = new StackPanel { Margin = new Thickness(10, 8, 10, 8), Spacing = 6 };
            DockPanel.SetDock(recipeInfoStack, Dock.Top);
            recipeDock.Children.Add(recipeInfoStack);

            var stockNote = new TextBlock();
            stockNote.Classes.Add("muted");
            stockNote.TextWrapping = TextWrapping.Wrap;
            stockNote.Text = "Ao enviar um item para produção, os ingredientes da ficha técnica saem do estoque. Se o item for cancelado antes de a cozinha começar, eles voltam ao estoque.";
            recipeInfoStack.Children.Add(stockNote);

            // The IngredientsError banner sits in the fixed info area above the rows, so it stays
            // in view while the ingredient list scrolls.
            var ingredientWarning = new MessageBanner { Kind = BannerKind.Warning };
            BindPath(ingredientWarning, MessageBanner.TextProperty, "IngredientsError");
            recipeInfoStack.Children.Add(ingredientWarning);

            // Shown only when HasRecipeRows is false, through the ! negation.
            var noIngredientsNote = new TextBlock();
            noIngredientsNote.Classes.Add("muted");
            noIngredientsNote.Text = "Sem ingredientes: o produto não baixa estoque.";
            BindPath(noIngredientsNote, Visual.IsVisibleProperty, "!HasRecipeRows");
            recipeInfoStack.Children.Add(noIngredientsNote);

            var recipeScroll = new ScrollViewer { HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
            recipeDock.Children.Add(recipeScroll);

            // The scroll viewer holds only this list, so the rows scroll while the head, notes and
            // footer stay fixed. Each RecipeRowViewModel gets a fresh row from
            // BuildIngredientLinkRow.
            var recipeRows = Named(nameScope, "RecipeRows", new ItemsControl());
            BindPath(recipeRows, ItemsControl.ItemsSourceProperty, "RecipeRows");
            recipeRows.Margin = new Thickness(10, 0, 10, 0);
            recipeRows.ItemTemplate = new FuncDataTemplate<RecipeRowViewModel>((_, _) => BuildIngredientLinkRow());
            recipeScroll.Content = recipeRows;

            // Closes the BeginInit from the start of the method, so the view's initialization
            // completes here.
            EndInit();
            // The scope is attached to the view so that name lookups from the view resolve against
            // it. Complete then marks the scope finished, so every name must be registered before
            // this point.
            NameScope.SetNameScope(this, nameScope);
            nameScope.Complete();
        }

        /// <summary>
        /// Creates a plain Binding from the path with no source or mode. It resolves against the
        /// target's DataContext and uses the property's default mode, which is two-way for editable
        /// properties such as TextBox.Text and ToggleButton.IsChecked. A path that starts with !
        /// binds the negated boolean.
        /// </summary>
        private static void BindPath(AvaloniaObject target, AvaloniaProperty property, string path)
        {
            target.Bind(property, new Binding(path));
        }

        /// <summary>
        /// Sets Name, registers the control under that name in the given scope, and returns it, so
        /// creating and naming fit in one expression. The twelve names used in BuildLayout are all
        /// distinct.
        /// </summary>
        private static T Named<T>(INameScope nameScope, string name, T control) where T : StyledElement
        {
            control.Name = name;
            nameScope.Register(name, control);
            return control;
        }

        /// <summary>
        /// Field labels and eyebrows differ only in the style class they add, fieldLabel or
        /// eyebrow. Their text is fixed when they are created.
        /// </summary>
        private static TextBlock CreateFieldLabel(string text)
        {
            var label = new TextBlock { Text = text };
            label.Classes.Add("fieldLabel");
            return label;
        }

        private static TextBlock CreateEyebrow(string text)
        {
            var label = new TextBlock { Text = text };
            label.Classes.Add("eyebrow");
            return label;
        }

        /// <summary>
        /// A section divider with a 1-pixel top border and 8 pixels of top padding, and no side or
        /// bottom border.
        /// </summary>
        private static Border CreateSectionBorder()
        {
            var border = new Border
            {
                BorderThickness = new Thickness(0, 1, 0, 0),
                Padding = new Thickness(0, 8, 0, 0)
            };
            // The brush comes from the BorderBrushSoft resource through an observable lookup on
            // the border itself. It resolves once the border joins a tree that defines that key
            // and follows later changes to the resource.
            border.Bind(Border.BorderBrushProperty, border.GetResourceObservable("BorderBrushSoft"));
            return border;
        }

        /// <summary>
        /// Returns a template that builds a new TextBlock for each item and binds its Text to the
        /// given path on that item. T only types the template; the path is not checked against T.
        /// </summary>
        private static FuncDataTemplate<T> CreateTextTemplate<T>(string path)
        {
            return new FuncDataTemplate<T>((_, _) =>
            {
                var text = new TextBlock();
                BindPath(text, TextBlock.TextProperty, path);
                return text;
            });
        }
    }
}
