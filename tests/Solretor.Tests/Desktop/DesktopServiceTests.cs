/*
 * Runs the service screens on the UI thread against a shared till server. Each test arranges its
 * floor, tables, menu or sessions through the owner's HTTP client, using a per-run tag in codes
 * and names. It then opens a Till shell and drives the floor, session list and session pages
 * through their commands, fetching each page with Till.PageAsync. The checks cover both page state
 * and the messages shown.
 */
using Solretor.Contracts;
using Solretor.Desktop.Controls;
using Solretor.Desktop.ViewModels;

namespace Solretor.Tests.Desktop;

/// <summary>D5–D7: the floor, the sessions list and one session, driven from their screens.</summary>
public sealed class DesktopServiceTests(TillServerFixture server) : IClassFixture<TillServerFixture>
{
    [Fact]
    public void Floor_opens_a_table_for_three_releases_a_cleaned_one_and_publishes_the_plan() => UiThread.Run(async () =>
    {
        var owner = await server.SignInAsync();
        var tag = Till.Tag();
        var level = await owner.ArrangeAsync<FloorLevelResponse>("floor-levels", new FloorLevelRequest("Térreo " + tag));
        var area = await owner.ArrangeAsync<AreaResponse>("areas", new AreaRequest("Varanda " + tag, FloorLevelId: level.Id));
        var free = await owner.ArrangeAsync<TableResponse>("tables", new TableRequest(area.Id, "V1" + tag, Seats: 4));
        var used = await owner.ArrangeAsync<TableResponse>("tables", new TableRequest(area.Id, "V2" + tag, Seats: 4));
        // A table whose bill was closed waits for cleaning.
        var sold = await owner.ArrangeAsync<SessionResponse>("service-sessions", new OpenSessionRequest(SessionKinds.DineIn, [used.Id], 2, null, null));
        // Generating the bill and closing it leaves the second table waiting for cleaning.
        var bill = await owner.ArrangeAsync<BillResponse>($"service-sessions/{sold.Id}/bill", new GenerateBillRequest(null));
        await owner.ArrangeAsync<BillResponse>($"bills/{bill.Id}/close");

        await using var till = new Till();
        var shell = await till.ShellAsync(server);
        shell.ShowFloor();
        var floor = await Till.PageAsync<FloorViewModel>(shell);
        var tile = floor.Tiles.Single(t => t.Code == free.Code);
        tile.ActivateCommand.Execute(null);
        // The input is cleared and increase is pressed three times, which gives 3 guests, so an
        // empty count counts up from zero.
        floor.GuestCountInput = null;
        for (var i = 0; i < 3; i++) floor.IncreaseGuestsCommand.Execute(null);
        await floor.OpenSessionCommand.ExecuteAsync(null);
        var session = await Till.PageAsync<SessionViewModel>(shell);
        Assert.Equal(3, session.Session!.GuestCount);
        Assert.Equal(free.Code, Assert.Single(session.CurrentTables).Code);

        // Back on the floor after a reload, the opened table shows as occupied. Selecting the
        // table that waits for cleaning and releasing it frees it and reports its code.
        shell.ShowFloor();
        await floor.LoadAsync();
        Assert.True(tile.IsOccupied);
        var cleaning = floor.Tiles.Single(t => t.Code == used.Code);
        cleaning.ActivateCommand.Execute(null);
        await floor.ReleaseSelectedCommand.ExecuteAsync(null);
        Assert.Equal($"Liberada(s): mesa {used.Code}.", floor.InfoMessage);
        Assert.True(cleaning.IsFree);

        // The plan board: the area's tables are not drawn until placed and published.
        var plan = floor.Plan;
        await plan.LoadAsync();
        plan.SelectedFloor = plan.Floors.Single(f => f.Id == level.Id);
        await plan.EditCommand.ExecuteAsync(null);
        // Both tables of the area start unplaced on the board. One is placed and one new table is
        // added from the second catalogue item, so after publishing the area has three tiles.
        Assert.Equal(2, plan.Unplaced.Count);
        plan.PlaceCommand.Execute(plan.Unplaced[0]);
        plan.AddTableCommand.Execute(FloorPlanBoardViewModel.TableItems[1]);
        // Saving a draft and publishing are separate steps, and publishing ends editing mode.
        await plan.SaveDraftCommand.ExecuteAsync(null);
        Assert.StartsWith("Rascunho salvo", plan.InfoMessage);
        await plan.PublishCommand.ExecuteAsync(null);
        Assert.False(plan.IsEditing, plan.ErrorMessage);
        Assert.Equal(3, floor.Tiles.Count(t => t.AreaId == area.Id));
    });

    [Fact]
    public void Sessions_list_shows_the_board_finds_a_comanda_opens_a_new_one_and_takes_a_scan() => UiThread.Run(async () =>
    {
        var owner = await server.SignInAsync();
        var tag = Till.Tag();
        // The unit's comanda range is set to 100 to 199, so 101 appears among the free comandas.
        await owner.ArrangeAsync<ComandaRangeResponse>("units/current/comanda-range", new ComandaRangeRequest(100, 199), HttpMethod.Put);
        var area = await owner.ArrangeAsync<AreaResponse>("areas", new AreaRequest("Salão " + tag));
        var table = await owner.ArrangeAsync<TableResponse>("tables", new TableRequest(area.Id, "S" + tag));
        var seated = await owner.ArrangeAsync<SessionResponse>("service-sessions", new OpenSessionRequest(SessionKinds.DineIn, [table.Id], 2, null, null));

        await using var till = new Till();
        var shell = await till.ShellAsync(server);
        shell.ShowSessions();
        var list = await Till.PageAsync<SessionListViewModel>(shell);
        Assert.Equal("Mesa " + table.Code, list.Sessions.Single(s => s.Id == seated.Id).TablesText);
        Assert.Contains(list.FreeComandas, c => c.Number == 101);
        // "#0101" is read as comanda 101. Because it is free, the list switches to picking where
        // to open it.
        list.ComandaNumber = "#0101";
        await list.FindComandaCommand.ExecuteAsync(null);
        Assert.True(list.IsPicking, list.ErrorMessage);
        Assert.Equal("A comanda 101 está livre. Escolha onde abrir.", list.InfoMessage);
        list.CustomerName = "Joana";
        // Opening with a customer name moves to the new session, which has a tab for card 101
        // carrying that name.
        await list.OpenComandaCommand.ExecuteAsync(null);
        var opened = await Till.PageAsync<SessionViewModel>(shell);
        Assert.Equal("Joana", opened.Tabs.Single(t => t.CardNumber == 101).CustomerName);

        shell.ShowSessions();
        list = await Till.PageAsync<SessionListViewModel>(shell);
        Assert.Equal("Balcão · Joana", list.InUseComandas.Single(c => c.NumberText == "101").PlaceText);
        // Finding a comanda already in use goes to its session's bill page instead.
        list.ComandaNumber = "101";
        await list.FindComandaCommand.ExecuteAsync(null);
        Assert.Equal(opened.SessionId, (await Till.PageAsync<BillViewModel>(shell)).SessionId);

        // A scanner types the digits milliseconds apart and ends with Enter; from the floor it reaches the comanda too.
        shell.ShowFloor();
        // Hold returns null for each digit typed 8 ms apart. Complete, called 8 ms after the last
        // digit, yields the buffered code, and the shell uses it to open the same bill page from
        // the floor.
        var scan = new ScanBuffer(ScanBuffer.DefaultGap);
        var at = TimeSpan.Zero;
        foreach (var digit in "101") Assert.Null(scan.Hold(digit.ToString(), at += TimeSpan.FromMilliseconds(8)));
        await shell.OnComandaScannedAsync(scan.Complete(at + TimeSpan.FromMilliseconds(8))!.Value);
        Assert.Equal(opened.SessionId, (await Till.PageAsync<BillViewModel>(shell)).SessionId);
    });

    [Fact]
    public void Session_takes_items_with_options_sends_them_and_moves_between_tabs_and_tables() => UiThread.Run(async () =>
    {
        var owner = await server.SignInAsync();
        var tag = Till.Tag();
        await owner.ArrangeAsync<ComandaRangeResponse>("units/current/comanda-range", new ComandaRangeRequest(100, 199), HttpMethod.Put);
        var area = await owner.ArrangeAsync<AreaResponse>("areas", new AreaRequest("Bar " + tag));
        var tables = new List<TableResponse>();
        foreach (var code in new[] { "A", "B", "C" })
            tables.Add(await owner.ArrangeAsync<TableResponse>("tables", new TableRequest(area.Id, code + tag)));
        var category = await owner.ArrangeAsync<CategoryResponse>("menu/categories", new CategoryRequest("Pizzas " + tag));
        var pizza = await owner.ArrangeAsync<ProductResponse>("menu/products", new ProductRequest(category.Id, "PZ" + tag, "Pizza " + tag,
            BasePriceCents: 4000, Variations: [new VariationRequest("Média"), new VariationRequest("Grande", 1500)],
            ModifierGroups: [new ModifierGroupRequest("Borda", 1, 1, true, Options: [new OptionRequest("Catupiry", 600), new OptionRequest("Cheddar", 500)])]));
        var juice = await owner.ArrangeAsync<ProductResponse>("menu/products", new ProductRequest(category.Id, "SC" + tag, "Suco " + tag, BasePriceCents: 900));
        var seated = await owner.ArrangeAsync<SessionResponse>("service-sessions", new OpenSessionRequest(SessionKinds.DineIn, [tables[0].Id], 2, null, null));

        await using var till = new Till();
        var shell = await till.ShellAsync(server);
        shell.OpenSession(seated.Id);
        var session = await Till.PageAsync<SessionViewModel>(shell);
        session.SelectedProduct = session.FilteredProducts.Single(p => p.Id == pizza.Id);
        await session.AddSelectedProductCommand.ExecuteAsync(null);
        var options = session.PendingOptions!;
        // Confirming with nothing chosen lists what is missing: a variation and one option of the
        // required group.
        await session.ConfirmOptionsCommand.ExecuteAsync(null);
        Assert.Equal("Escolha uma variação. Borda: escolha uma opção.", options.ValidationMessage);
        options.Variations.Single(v => v.Name == "Grande").IsSelected = true;
        options.Groups.Single().Options.Single(o => o.Name == "Catupiry").IsSelected = true;
        await session.ConfirmOptionsCommand.ExecuteAsync(null);
        Assert.False(session.IsOptionsOpen, session.ErrorMessage);
        await session.AddProductCommand.ExecuteAsync(session.FilteredProducts.Single(p => p.Id == juice.Id));
        // The draft total is 4000 base + 1500 for Grande + 600 for Catupiry + 900 for the juice =
        // 7000 cents. After the juice is removed and the order sent, the one sent item is 6100
        // cents, shown as R$ 61,00.
        Assert.Equal(4000 + 1500 + 600 + 900, session.DraftOrder!.TotalCents);
        await session.DraftItems.Single(l => l.Name == juice.Name).RemoveCommand!.ExecuteAsync(null);
        await session.SubmitCommand.ExecuteAsync(null);
        Assert.Empty(session.DraftItems);
        Assert.Equal("R$ 61,00", Assert.Single(session.SentItems).TotalText);

        // A comanda handed to a guest of the table, with her name, and the pizza moved onto it.
        session.NewComandaText = "150";
        // Card 150 lies inside the unit's range, and adding it selects the new tab for launching
        // items.
        await session.AddComandaCommand.ExecuteAsync(null);
        Assert.Equal(150, session.SelectedLaunchTab!.Tab.CardNumber);
        session.EditCustomerCommand.Execute(null);
        session.CustomerName = "Marta";
        session.CustomerPhone = "11988887777";
        await session.SaveCustomerCommand.ExecuteAsync(null);
        Assert.StartsWith("Marta · ", session.SelectedCustomerText);
        await session.LoadAsync();
        // After the reload, the single sent pizza is moved onto the selected tab, and its TabId
        // then matches that tab.
        session.SentItems.Single().MoveCommand!.Execute(null);
        await session.ConfirmMoveCommand.ExecuteAsync(null);
        Assert.Equal(session.SelectedLaunchTab.Tab.Id, session.SentItems.Single().TabId);

        // Join table B, move the party from A to C, then let B go.
        await session.ToggleTablesPanelCommand.ExecuteAsync(null);
        // Table B joins the session, the party moves from A to C, and B is detached, leaving only
        // C.
        session.SelectedFreeTable = session.FreeTables.Single(t => t.TableId == tables[1].Id);
        await session.JoinTableCommand.ExecuteAsync(null);
        session.TransferFrom = session.CurrentTables.Single(t => t.TableId == tables[0].Id);
        session.SelectedFreeTable = session.FreeTables.Single(t => t.TableId == tables[2].Id);
        await session.TransferTableCommand.ExecuteAsync(null);
        await session.CurrentTables.Single(t => t.TableId == tables[1].Id).DetachCommand!.ExecuteAsync(null);
        Assert.Equal(tables[2].Id, Assert.Single(session.CurrentTables).TableId);
        // The last table stays, and the refusal stays on screen after the free tables reload.
        await session.CurrentTables.Single().DetachCommand!.ExecuteAsync(null);
        Assert.Equal("Atendimento no salão precisa manter ao menos uma mesa.", session.ErrorMessage);

        // The statement total is the pizza's 6100 cents plus the 10% fee of 610 cents, 6710,
        // printed as R$ 67,10.
        await session.PrintStatementCommand.ExecuteAsync(null);
        // Its total carries the unit's 10% service fee.
        Assert.True(session.InfoMessage?.StartsWith("Extrato de conferência impresso: R$ 67,10."), session.ErrorMessage);
    });
}
