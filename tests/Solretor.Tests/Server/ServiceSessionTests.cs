/*
 * Tests service sessions on the floor through their routes: tables, tabs, comandas, waiters,
 * transfers and release after cleaning. FloorAsync signs in as the owner and creates one area with
 * a given number of tables, so each test works on tables of its own on the shared server. The
 * first test follows one session from opening to release. The others check which moves and inputs
 * are refused, and with what status and code.
 */
using System.Net;
using System.Net.Http.Json;
using Solretor.Contracts;

namespace Solretor.Tests.Server;

public class ServiceSessionTests(ServerFixture server) : IClassFixture<ServerFixture>
{
    /// <summary>
    /// Tables are named prefix plus 1..count, for example S1 to S4 when the prefix is "S" and the
    /// count is 4. The ids are returned in that order.
    /// </summary>
    private async Task<(HttpClient Owner, Guid[] Tables)> FloorAsync(string prefix, int count)
    {
        var owner = await server.SignInAsync();
        var area = await owner.AreaAsync("Área " + prefix);
        var tables = new Guid[count];
        for (var i = 0; i < count; i++)
            tables[i] = (await owner.TableAsync(area.Id, prefix + (i + 1))).Id;
        return (owner, tables);
    }

    [Fact]
    public async Task The_floor_opens_sessions_and_moves_tables_tabs_and_waiters_until_a_table_is_released()
    {
        var (owner, t) = await FloorAsync("S", 4);
        // With no waiter given, the session is served by the signed-in owner, whose name comes
        // from the fixture's setup.
        var session = await owner.OpenAtAsync(t[0], t[1]);
        Assert.Equal((SessionKinds.DineIn, "Dona Rosa"), (session.Kind, session.WaiterName));
        Assert.Equal([t[0], t[1]], session.Tables.Select(x => x.TableId));
        // A new session starts with exactly one tab, labelled "Comanda 1".
        Assert.Equal("Comanda 1", Assert.Single(session.Tabs).Label);

        // A comanda number given without a session opens a counter session of its own, labelled
        // with that number.
        var comanda = await owner.PostAsJsonAsync("api/v1/comandas",
            new OpenComandaRequest(42, Customer: new ComandaCustomerRequest("Joana"))).Ok<ComandaResponse>();
        Assert.Equal((SessionKinds.Counter, "Comanda 42", "Joana"), (comanda.SessionKind, comanda.Label, comanda.CustomerName));
        // Looking up the comanda by number returns the same tab.
        Assert.Equal(comanda.TabId, (await owner.GetFromJsonAsync<ComandaResponse>("api/v1/comandas/42"))!.TabId);

        // With the second argument true, the tab is created as GROUP.
        var couple = await owner.PostAsJsonAsync($"api/v1/service-sessions/{session.Id}/tabs", new CreateTabRequest("Casal", true)).Ok<TabResponse>();
        Assert.Equal("GROUP", couple.Kind);
        var gil = await owner.PostAsJsonAsync("api/v1/people", new PersonRequest("Gil Santos", "gil", "senha-do-gil", RoleCodes.Waiter)).Ok<PersonResponse>();
        var served = await owner.PutAsJsonAsync($"api/v1/service-sessions/{session.Id}/waiter", new AssignWaiterRequest(gil.UserId)).Ok<SessionResponse>();
        Assert.Equal((gil.UserId, "Gil Santos"), (served.WaiterUserId, served.WaiterName));

        // After the attach the session holds t0, t1 and t2. Detaching t1 leaves t0 and t2.
        await owner.PostAsJsonAsync($"api/v1/service-sessions/{session.Id}/tables", new AttachTableRequest(t[2])).Ok<SessionResponse>();
        var detached = await owner.DeleteAsync($"api/v1/service-sessions/{session.Id}/tables/{t[1]}").Ok<SessionResponse>();
        Assert.Equal([t[0], t[2]], detached.Tables.Select(x => x.TableId));
        // The transfer swaps t2 for t3, leaving t0 and t3.
        var moved = await owner.PostAsJsonAsync($"api/v1/service-sessions/{session.Id}/transfer", new TransferTableRequest(t[2], t[3])).Ok<SessionResponse>();
        Assert.Equal([t[0], t[3]], moved.Tables.Select(x => x.TableId));

        // The name is trimmed and its inner spaces collapsed. The phone keeps its digits without
        // the +55 prefix. The document comes back masked, with only its last digits shown.
        var customer = await owner.PutAsJsonAsync($"api/v1/service-sessions/{session.Id}/tabs/{couple.Id}/customer",
            new ComandaCustomerRequest("  Marta   Lima ", "+55 (31) 99999-0000", "529.982.247-25")).Ok<TabResponse>();
        Assert.Equal(("Marta Lima", "31999990000", "•••.•••.247-25"), (customer.CustomerName, customer.CustomerPhone, customer.CustomerDocumentMasked));
        var live = (await owner.GetFromJsonAsync<List<SessionResponse>>("api/v1/service-sessions"))!;
        // Tabs are listed in creation order, so the group tab is second.
        Assert.Equal(["Comanda 1", "Casal"], live.Single(s => s.Id == session.Id).Tabs.Select(x => x.Label));
        Assert.Equal("Marta Lima", live.Single(s => s.Id == session.Id).Tabs[1].CustomerName);
        // The comanda's counter session is also listed among the live sessions.
        Assert.Contains(live, s => s.Id == comanda.ServiceSessionId);

        // Settling the empty bill sends the tables to cleaning; releasing one frees it.
        var bill = await owner.PostAsJsonAsync($"api/v1/service-sessions/{session.Id}/bill", new GenerateBillRequest()).Ok<BillResponse>();
        await owner.PostAsync($"api/v1/bills/{bill.Id}/close", null).Ok<BillResponse>();
        var map = (await owner.GetFromJsonAsync<List<TableMapEntry>>("api/v1/tables/map"))!;
        // Closing the bill puts the session's tables into cleaning. This checks t0.
        Assert.Equal(TableStatuses.Cleaning, map.Single(x => x.Id == t[0]).Status);
        var released = await owner.PostAsync($"api/v1/tables/{t[0]}/release", null).Ok<TableMapEntry>();
        // Releasing a table in cleaning frees it and clears CleaningSince.
        Assert.Equal((TableStatuses.Free, null), (released.Status, released.CleaningSince));
    }

    [Fact]
    public async Task Table_rules_keep_a_dine_in_session_on_a_table_and_refuse_moves_onto_busy_or_same_tables()
    {
        var (owner, t) = await FloorAsync("R", 3);
        // A dine-in session with an empty table list is refused with 422.
        Assert.Equal(422, (await owner.PostAsJsonAsync("api/v1/service-sessions",
            new OpenSessionRequest(SessionKinds.DineIn, [], 1, null, null)).RefusedWith(HttpStatusCode.UnprocessableEntity)).Status);
        var first = await owner.OpenAtAsync(t[0]);
        var second = await owner.OpenAtAsync(t[1]);

        // A dine-in session cannot detach its only table.
        Assert.Equal("last_table", (await owner.DeleteAsync($"api/v1/service-sessions/{first.Id}/tables/{t[0]}")
            .RefusedWith(HttpStatusCode.UnprocessableEntity)).Code);
        // A transfer onto the same table is a 422, while a transfer onto another session's table
        // is a 409 Conflict.
        Assert.Equal("same_table", (await owner.PostAsJsonAsync($"api/v1/service-sessions/{first.Id}/transfer",
            new TransferTableRequest(t[0], t[0])).RefusedWith(HttpStatusCode.UnprocessableEntity)).Code);
        Assert.Equal("table_occupied", (await owner.PostAsJsonAsync($"api/v1/service-sessions/{first.Id}/transfer",
            new TransferTableRequest(t[0], t[1])).RefusedWith(HttpStatusCode.Conflict)).Code);
        // The refused transfer left the source table where it was.
        Assert.Equal([t[0]], (await owner.GetFromJsonAsync<SessionResponse>($"api/v1/service-sessions/{first.Id}"))!.Tables.Select(x => x.TableId));
        // The busy table still belongs to the second session.
        Assert.Equal(second.Id, (await owner.GetFromJsonAsync<List<TableMapEntry>>("api/v1/tables/map"))!.Single(x => x.Id == t[1]).ServiceSessionId);
        // A move onto a table the session already holds is refused as well, and both tables stay.
        await owner.PostAsJsonAsync($"api/v1/service-sessions/{first.Id}/tables", new AttachTableRequest(t[2])).Ok<SessionResponse>();
        Assert.Equal("table_occupied", (await owner.PostAsJsonAsync($"api/v1/service-sessions/{first.Id}/transfer",
            new TransferTableRequest(t[0], t[2])).RefusedWith(HttpStatusCode.Conflict)).Code);
        Assert.Equal([t[0], t[2]], (await owner.GetFromJsonAsync<SessionResponse>($"api/v1/service-sessions/{first.Id}"))!.Tables.Select(x => x.TableId));

        // A table held by a live session is not in cleaning, so it cannot be released.
        Assert.Equal("table_not_cleaning", (await owner.PostAsync($"api/v1/tables/{t[2]}/release", null).RefusedWith(HttpStatusCode.Conflict)).Code);
    }

    [Fact]
    public async Task A_comanda_number_in_use_a_bad_cpf_and_a_non_serving_waiter_are_refused()
    {
        var (owner, t) = await FloorAsync("C", 1);
        var session = await owner.OpenAtAsync(t[0]);
        // Comanda 7 is opened on the existing session instead of a new one.
        var joined = await owner.PostAsJsonAsync("api/v1/comandas", new OpenComandaRequest(7, session.Id)).Ok<ComandaResponse>();
        // The session's only tab, still empty, takes the number instead of a second tab.
        Assert.Equal(session.Tabs[0].Id, joined.TabId);
        // The same number, while in use, is refused, and the message names the session code that
        // holds it.
        var again = await owner.PostAsJsonAsync("api/v1/comandas", new OpenComandaRequest(7)).RefusedWith(HttpStatusCode.Conflict);
        Assert.Equal(("comanda_in_use", $"A comanda 7 já está em uso no atendimento #{session.Code}."), (again.Code, again.Message));

        var cpf = await owner.PutAsJsonAsync($"api/v1/service-sessions/{session.Id}/tabs/{joined.TabId}/customer",
            new ComandaCustomerRequest(Document: "111.111.111-11")).RefusedWith(HttpStatusCode.BadRequest);
        // This document is refused with 400 and a single violation on customer.document.
        Assert.Equal("customer.document", cpf.Violations!.Single().Field);

        var cashier = await owner.PostAsJsonAsync("api/v1/people", new PersonRequest("Ivo Caixa", "ivo", "senha-do-ivo", RoleCodes.Cashier)).Ok<PersonResponse>();
        // A person with the cashier role cannot be assigned as the session's waiter.
        Assert.Equal("waiter_not_staff", (await owner.PutAsJsonAsync($"api/v1/service-sessions/{session.Id}/waiter",
            new AssignWaiterRequest(cashier.UserId)).RefusedWith(HttpStatusCode.UnprocessableEntity)).Code);
    }
}
