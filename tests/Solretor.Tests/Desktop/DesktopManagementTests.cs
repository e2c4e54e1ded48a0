/*
 * Signs a desk in as the owner for each test and drives one tab of the management screen. Each
 * test fills the tab's fields as an operator types them, runs its commands, and checks both the
 * tab's messages and the data read back. TabAsync opens management, selects a tab by key and waits
 * until it is idle, so each test starts from loaded data. The fiscal test also builds a
 * self-signed certificate and a closed sale through the API client.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Solretor.Contracts;
using Solretor.Desktop.ViewModels;
using Solretor.Desktop.ViewModels.Management;
using Solretor.Tests.Server;

namespace Solretor.Tests.Desktop;

/// <summary>D12, one test per tab of the management screen.</summary>
public class DesktopManagementTests(TillServerFixture server) : IClassFixture<TillServerFixture>
{
    private static async Task<T> TabAsync<T>(Desk desk, string key) where T : ViewModelBase
    {
        var management = await desk.OpenAsync<ManagementViewModel>("management");
        management.Select(key);
        var tab = Assert.IsType<T>(management.CurrentTab);
        // The type check fails if the key selects another view model. The idle wait lets the tab's
        // first load finish.
        await Desk.Until(() => !tab.IsBusy);
        return tab;
    }

    [Fact]
    public async Task D12_the_day_view_shows_and_the_menu_editor_creates_a_product_with_options_and_recipe()
    {
        await using var desk = await Desk.SignInAsync(server);
        // The day view is the tab already current when management opens. PendingRefresh is its
        // first load, awaited before reading the report, whose period is TODAY.
        var day = Assert.IsType<DayViewViewModel>(Assert.IsType<ManagementViewModel>(
            (await desk.OpenAsync<ManagementViewModel>("management"))).CurrentTab);
        await day.PendingRefresh;
        Assert.True(day.HasReport, day.ErrorMessage);
        Assert.Equal("TODAY", day.Report!.Period);

        // The ingredient is created through the API before the menu tab opens, so the tab's
        // ingredient list contains it for the recipe row.
        var fish = await desk.Services.Api.CreateIngredientAsync(new IngredientRequest("Peixe", "KG", true));
        var menu = await TabAsync<MenuEditorViewModel>(desk, "menu");
        menu.CategoryName = "Pratos";
        await menu.CreateCategoryCommand.ExecuteAsync(null);
        Assert.Equal("Pratos", menu.SelectedCategory?.Name);
        menu.Sku = "MOQ";
        menu.ProductName = "Moqueca";
        // Values are typed in the till's format: "40,00" becomes a PriceDeltaCents of 4000, and
        // "0,4" becomes a recipe quantity of 0.4.
        menu.PriceText = "89,90";
        menu.AddVariationCommand.Execute(null);
        menu.Variations[0].Name = "Para dois";
        menu.Variations[0].DeltaText = "40,00";
        menu.AddGroupCommand.Execute(null);
        menu.Groups[0].Name = "Acompanhamento";
        // A newly added group already has one option row, which is named here.
        menu.Groups[0].Options[0].Name = "Pirão";
        menu.AddRecipeRowCommand.Execute(null);
        menu.RecipeRows[0].SelectedIngredient = menu.Ingredients.Single(i => i.Id == fish.Id);
        menu.RecipeRows[0].QuantityText = "0,4";
        await menu.SaveProductCommand.ExecuteAsync(null);
        Assert.True(menu.InfoMessage?.StartsWith("Produto \"Moqueca\" criado"), menu.ErrorMessage);

        // Selecting the product loads its detail in the background, hence the wait before reading
        // it.
        menu.SelectedProduct = menu.Products.Single(p => p.Name == "Moqueca");
        await Desk.Until(() => menu.Detail is not null, menu.ErrorMessage);
        Assert.Equal(4000, Assert.Single(menu.Detail!.Variations).PriceDeltaCents);
        Assert.Equal("Pirão", Assert.Single(Assert.Single(menu.Detail.ModifierGroups).Options).Name);
        Assert.Equal(0.4m, Assert.Single(menu.Detail.Recipe).Quantity);
    }

    [Fact]
    public async Task D12_people_are_registered_granted_reset_revoked_and_removed()
    {
        await using var desk = await Desk.SignInAsync(server);
        var people = await TabAsync<PeopleViewModel>(desk, "people");
        people.NewDisplayName = "Caio Garçom";
        people.NewLogin = "caio";
        people.NewPassword = "senha-do-caio";
        await people.RegisterCommand.ExecuteAsync(null);
        // With no role chosen, the person is registered as Garçom and becomes the selected member.
        Assert.StartsWith("Caio Garçom cadastrado como Garçom", people.InfoMessage ?? people.ErrorMessage);
        Assert.Equal("Caio Garçom", people.SelectedMember?.DisplayName);

        people.AccessRole = people.UnitRoles.Single(r => r.Code == "CASHIER");
        // Granting today with the CASHIER role sets the selected member's role and access to
        // CASHIER and TODAY.
        await people.GrantTodayCommand.ExecuteAsync(null);
        Assert.Equal(("CASHIER", "TODAY"), (people.SelectedMember!.Person.RoleCode, people.SelectedMember.Person.Access));
        people.ResetPassword = "nova-senha-caio";
        await people.ResetPasswordCommand.ExecuteAsync(null);
        Assert.True(people.InfoMessage?.StartsWith("Senha de Caio"), people.ErrorMessage);
        // Signing a second desk in with the new password proves the reset worked. That desk is
        // disposed at once.
        await using (await Desk.SignInAsync(server, "caio", "nova-senha-caio")) { }

        // Revoke and remove only stage a request. ConfirmCommand carries it out, and removal
        // leaves the member's access at NONE.
        people.RequestRevokeSessionsCommand.Execute(null);
        await people.ConfirmCommand.ExecuteAsync(null);
        Assert.True(people.InfoMessage?.Contains("encerrada"), people.ErrorMessage);
        people.RequestRemoveAccessCommand.Execute(null);
        await people.ConfirmCommand.ExecuteAsync(null);
        Assert.Equal("NONE", people.Members.Single(m => m.DisplayName == "Caio Garçom").Person.Access);
    }

    [Fact]
    public async Task D12_stock_takes_an_ingredient_its_entry_loss_count_and_minimum()
    {
        await using var desk = await Desk.SignInAsync(server);
        var stock = await TabAsync<StockViewModel>(desk, "stock");
        await stock.PendingRefresh;
        stock.IngredientName = "Camarão";
        stock.IngredientUnit = "KG";
        await stock.SaveIngredientCommand.ExecuteAsync(null);
        Assert.True(stock.SelectedLevel?.Name == "Camarão", stock.ErrorMessage ?? stock.InfoMessage);

        // The actions are applied in order to the selected ingredient: an entry of 5, a loss of
        // 0,5 with a reason, a count of 4, and a minimum of 2. The count sets the quantity
        // outright, so the final level is 4 rather than 5 − 0.5 = 4.5, with a minimum of 2.
        foreach (var (action, quantity, reason) in new[] { ("entry", "5", ""), ("loss", "0,5", "Vencido"), ("count", "4", ""), ("minimum", "2", "") })
        {
            stock.SelectedAction = stock.Actions.Single(a => a.Key == action);
            stock.QuantityText = quantity;
            stock.ReasonText = reason;
            await stock.ApplyActionCommand.ExecuteAsync(null);
            Assert.False(stock.HasError, $"{action}: {stock.ErrorMessage}");
        }
        Assert.Equal((4m, 2m), (stock.SelectedLevel!.Level.Quantity, stock.SelectedLevel.Level.MinimumQuantity));
    }

    [Fact]
    public async Task D12_the_plan_takes_a_floor_an_area_a_table_and_a_station()
    {
        await using var desk = await Desk.SignInAsync(server);
        var plan = await TabAsync<FloorPlanViewModel>(desk, "floorplan");
        // The plan tab holds three editors that load on their own, so all three must be idle
        // before typing.
        await Desk.Until(() => !plan.Areas.IsBusy && !plan.Tables.IsBusy && !plan.Stations.IsBusy);
        plan.Areas.NewFloorName = "Térreo";
        await plan.Areas.AddFloorCommand.ExecuteAsync(null);
        // The area is tied to the floor just added, and its list row shows that floor's name.
        plan.Areas.Floor = plan.Areas.Floors.Single(f => f.Name == "Térreo");
        plan.Areas.Name = "Salão";
        await plan.Areas.SaveCommand.ExecuteAsync(null);
        Assert.Contains(plan.Areas.Items, a => a.Area.Name == "Salão" && a.FloorName == "Térreo");

        // The tables editor is reloaded before picking the area just saved from its list.
        await plan.Tables.LoadAsync();
        plan.Tables.SelectedArea = plan.Tables.Areas.Single(a => a.Name == "Salão");
        plan.Tables.Code = "10";
        plan.Tables.SeatsInput = 4;
        await plan.Tables.SaveCommand.ExecuteAsync(null);
        Assert.Contains(plan.Tables.Items, t => t.Table.Code == "10" && t.Table.Seats == 4);

        plan.Stations.Code = "BAR";
        plan.Stations.Name = "Bar";
        await plan.Stations.SaveCommand.ExecuteAsync(null);
        Assert.Contains(plan.Stations.Items, s => s.Code == "BAR");
    }

    [Fact]
    public async Task D12_operation_comandas_couvert_and_payments_are_set()
    {
        await using var desk = await Desk.SignInAsync(server);
        var area = await desk.Services.Api.CreateAreaAsync(new AreaRequest("Deck"));
        var operation = await TabAsync<UnitOperationViewModel>(desk, "operation");
        // The tab is used once its payment settings have loaded.
        await Desk.Until(() => operation.PaymentSettings.Settings is not null, operation.ErrorMessage);
        operation.SlaInput = 25;
        // The fee is typed as "12" percent and saved as the rate 0.12. Saving also updates the
        // unit held in the shell's context, together with the 25-minute SLA.
        operation.ChargeServiceFee = true;
        operation.ServiceFeePercentText = "12";
        await operation.SaveCommand.ExecuteAsync(null);
        Assert.Equal((25, 0.12m), (desk.Shell.Context.Unit!.ProductionSlaMinutes, desk.Shell.Context.Unit.ServiceFeeRate));
        // The range 100 to 199 is echoed with both ends in the confirmation message.
        operation.ComandaFirstInput = 100;
        operation.ComandaLastInput = 199;
        await operation.SaveComandaRangeCommand.ExecuteAsync(null);
        Assert.Equal("Comandas de 100 a 199: a tela Atendimentos mostra as livres.", operation.InfoMessage ?? operation.ErrorMessage);

        var couvert = operation.Couvert;
        couvert.Enabled = true;
        couvert.AmountText = "20,00";
        // Only the Deck area is marked as charged, so the server's couvert settings list exactly
        // that area's id.
        couvert.Areas.Single(a => a.Name == "Deck").IsCharged = true;
        await couvert.SaveCommand.ExecuteAsync(null);
        Assert.False(couvert.HasError, couvert.ErrorMessage);
        // An attraction dated tomorrow is added with its own amount of 25,00.
        couvert.NewAttractionDate = DateTimeOffset.Now.AddDays(1);
        couvert.NewAttractionName = "Samba da Vila";
        couvert.NewAttractionAmountText = "25,00";
        await couvert.AddAttractionCommand.ExecuteAsync(null);
        Assert.Contains(couvert.Attractions, a => a.Name == "Samba da Vila");
        Assert.Equal([area.Id], (await desk.Services.Api.GetCouvertSettingsAsync()).AreaIds);

        var categories = operation.PaymentCategories;
        categories.Name = "Vale Refeição X";
        // Kinds is a static list on the editor, picked here by its VOUCHER code.
        categories.NewKind = PaymentCategoriesEditorViewModel.Kinds.Single(k => k.Code == "VOUCHER");
        await categories.SaveCommand.ExecuteAsync(null);
        Assert.Contains(categories.Items, c => c.Name == "Vale Refeição X");

        var payments = operation.PaymentSettings;
        payments.PixKey = "pix@bardoporto.com.br";
        payments.MerchantName = "BAR DO PORTO";
        payments.MerchantCity = "SALVADOR";
        await payments.SaveCommand.ExecuteAsync(null);
        // The saved settings echo the key. On failure, the error message lands in the assertion
        // instead.
        Assert.Equal("pix@bardoporto.com.br", payments.Settings?.PixKey ?? payments.ErrorMessage);
    }

    [Fact]
    public async Task D12_the_fiscal_tab_takes_the_profile_and_certificate_and_issues_a_pending_sale()
    {
        await using var desk = await Desk.SignInAsync(server);
        var fiscal = await TabAsync<FiscalViewModel>(desk, "fiscal");
        (fiscal.Cnpj, fiscal.StateRegistration, fiscal.LegalName) = ("11.222.333/0001-81", "123456789", "Bar do Porto Ltda");
        (fiscal.Street, fiscal.StreetNumber, fiscal.District, fiscal.PostalCode) = ("Rua do Porto", "10", "Comércio", "40015-000");
        (fiscal.CityName, fiscal.CityCode, fiscal.StateCode) = ("Salvador", "2927408", "BA");
        (fiscal.CscId, fiscal.CscToken, fiscal.Enabled) = ("1", "CSC-DE-HOMOLOGACAO-0001", true);
        // The profile fields and enabling are all sent in one save.
        await fiscal.SaveCommand.ExecuteAsync(null);
        Assert.False(fiscal.HasError, fiscal.ErrorMessage);

        // A made-up A1 certificate of the same CNPJ, opened on the server with its password.
        using var key = RSA.Create(2048);
        // The subject carries the company name and the same CNPJ digits as the profile, without
        // punctuation. The certificate is valid from yesterday to a year ahead and is exported as
        // PFX with the password typed in the tab.
        var request = new CertificateRequest("CN=BAR DO PORTO LTDA:11222333000181", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using var certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
        desk.Till.BytesToOpen = certificate.Export(X509ContentType.Pfx, "senha-do-a1");
        fiscal.CertificatePassword = "senha-do-a1";
        await fiscal.UploadCertificateCommand.ExecuteAsync(null);
        Assert.True(fiscal.HasCertificate, fiscal.ErrorMessage);

        // A sale closed at the till leaves its NFC-e pending; with no issuer chosen it stays so.
        var api = desk.Services.Api;
        // The sale goes through the API: a table in a new area, a 1200-cent product, a dine-in
        // session for one, a submitted order, and a bill paid in full by Pix and then closed.
        var table = await api.CreateTableAsync(new TableRequest((await api.CreateAreaAsync(new AreaRequest("Bar"))).Id, "B1"));
        var category = await api.CreateCategoryAsync(new CategoryRequest("Bebidas"));
        var juice = await api.CreateProductAsync(new ProductRequest(category.Id, "SUCO", "Suco", BasePriceCents: 1200));
        var session = await api.OpenSessionAsync(new OpenSessionRequest(SessionKinds.DineIn, [table.Id], 1, null, null));
        await api.SubmitOrderAsync((await api.CreateOrderAsync(new CreateOrderRequest(session.Id, Items: [new AddItemRequest(juice.Id, 1)]))).Id, Guid.NewGuid());
        var bill = await api.GenerateBillAsync(session.Id);
        await api.RegisterPaymentAsync(bill.Id, new RegisterPaymentRequest(PaymentMethods.Pix, bill.TotalCents), Guid.NewGuid());
        await api.CloseBillAsync(bill.Id);
        // After a refresh, the closed sale is the only fiscal document. Issuing it yields a
        // message mentioning the issuer ("emissor").
        await fiscal.RefreshCommand.ExecuteAsync(null);
        fiscal.SelectedDocument = Assert.Single(fiscal.Documents);
        await fiscal.IssueCommand.ExecuteAsync(null);
        Assert.Contains("emissor", fiscal.InfoMessage ?? fiscal.ErrorMessage);
    }
}
