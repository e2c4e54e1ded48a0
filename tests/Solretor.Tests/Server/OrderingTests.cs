/*
 * Covers order drafting, submission, kitchen production and delivery through the API, and tests
 * the order-status rule on its own. Kitchen builds the common setup: a CHAPA station, an X-Burger
 * with two variations and two modifier groups, and a counter session. OrderingTests.StartAsync
 * fills the owner, burger and session fields and must run first in each test. Because the server
 * is shared within the class, StartAsync reuses the first listed product when one exists but opens
 * a new counter session every time. Submissions carry an idempotency key. The unit's
 * kitchen-notice setting decides whether a submitted order makes tickets or a print job.
 */
using System.Net;
using Solretor.Api.Modules.Ordering;
using Solretor.Api.Shared;
using Solretor.Contracts;
using static System.Net.Http.HttpMethod;

namespace Solretor.Tests.Server;

/// <summary>What a kitchen needs first, through the routes: a station, a burger with options, a counter session.</summary>
public static class Kitchen
{
    /// <summary>X-Burger 30,00 at station CHAPA: variation Duplo +8,00, required Ponto, up to two Extras.</summary>
    public static async Task<ProductResponse> BurgerAsync(HttpClient owner, IReadOnlyList<RecipeItemRequest>? recipe = null)
    {
        // The station is created first so that the product can refer to it by the code "CHAPA".
        await owner.Call<ProductionStationResponse>(Post, "production-stations", new ProductionStationRequest("CHAPA", "Chapa"));
        var category = await owner.Call<CategoryResponse>(Post, "menu/categories", new CategoryRequest("Lanches"));
        return await owner.Call<ProductResponse>(Post, "menu/products", new ProductRequest(category.Id, "XB", "X-Burger", "Pão, carne e queijo", 3000, "CHAPA",
            Variations: [new("Simples"), new("Duplo", 800)],
            ModifierGroups: [new("Ponto", 1, 1, true, Options: [new("Mal passado"), new("Bem passado")]), new("Extras", 0, 2, Options: [new("Bacon", 400), new("Ovo", 300)])],
            Ingredients: recipe));
    }

    /// <summary>
    /// Looks up an option by name across all groups. Single throws if the name is missing or
    /// appears more than once.
    /// </summary>
    public static Guid Option(this ProductResponse product, string name) => product.ModifierGroups.SelectMany(g => g.Options).Single(o => o.Name == name).Id;

    public static Task<SessionResponse> CounterAsync(HttpClient owner)
        => owner.Call<SessionResponse>(Post, "service-sessions", new OpenSessionRequest(SessionKinds.Counter, null, 2, null, "Ana"));

    /// <summary>
    /// Without a key, DiningCalls.Key supplies one. Passing the same key twice makes the second
    /// submit a repeat of the first.
    /// </summary>
    public static Task<OrderResponse> SubmitAsync(HttpClient owner, Guid orderId, string? key = null)
        => owner.Call<OrderResponse>(Post, $"orders/{orderId}/submit", null, key ?? DiningCalls.Key());
}

public class OrderingTests(ServerFixture server) : IClassFixture<ServerFixture>
{
    private HttpClient owner = null!;
    private ProductResponse burger = null!;
    private SessionResponse session = null!;

    private async Task StartAsync()
    {
        owner = await server.SignInAsync();
        // Takes the first product on the class's server and creates the burger only when no
        // product exists yet.
        burger = (await owner.Call<List<ProductResponse>>(Get, "menu/products")).FirstOrDefault() ?? await Kitchen.BurgerAsync(owner);
        session = await Kitchen.CounterAsync(owner);
    }

    /// <summary>
    /// Adds the Duplo variation with "Bem passado" always put first, which fills the required Ponto
    /// group. The names passed in are extra options.
    /// </summary>
    private AddItemRequest Duplo(int quantity, params string[] options)
        => new(burger.Id, quantity, burger.Variations.Single(v => v.Name == "Duplo").Id, options.Prepend("Bem passado").Select(burger.Option).ToList());

    private Task<List<TicketResponse>> TicketsAsync(string query = "") => owner.Call<List<TicketResponse>>(Get, "production/tickets" + query);

    [Fact]
    public async Task A_waiter_drafts_edits_and_submits_an_order_once_then_cancels_an_item_and_the_order()
    {
        await StartAsync();
        var order = await owner.Call<OrderResponse>(Post, "orders", new CreateOrderRequest(session.Id, Notes: "sem pressa"));
        // A new order starts as DRAFT on the session's first tab.
        Assert.Equal(("DRAFT", session.Tabs[0].Id), (order.Status, order.TabId));
        var items = $"orders/{order.Id}/items";

        order = await owner.Call<OrderResponse>(Post, items, Duplo(2, "Bacon", "Ovo"));
        var first = Assert.Single(order.Items);
        // Unit price 3800 is 3000 plus 800 for Duplo, and modifiers 700 are Bacon 400 plus Ovo
        // 300. The total is (3800 + 700) × 2 = 9000.
        Assert.Equal(("Duplo", 3800L, 700L, 9000L, "Chapa"), (first.VariationName, first.UnitPriceCents, first.ModifiersPriceCents, first.TotalPriceCents, first.ProductionStationName));
        Assert.Equal(["Extras: Bacon", "Extras: Ovo", "Ponto: Bem passado"], first.Modifiers.Select(m => $"{m.GroupName}: {m.OptionName}").Order());

        order = await owner.Call<OrderResponse>(Put, $"{items}/{first.Id}", new UpdateItemRequest(1, "sem cebola"));
        // Quantity 1 halves the total to 4500, and the note is stored.
        Assert.Equal((4500L, "sem cebola"), (order.Items[0].TotalPriceCents, order.Items[0].Notes));
        order = await owner.Call<OrderResponse>(Post, items, Duplo(1));
        // A second Duplo is added and removed again, so the item added next becomes index 1.
        order = await owner.Call<OrderResponse>(Delete, $"{items}/{order.Items[1].Id}");
        order = await owner.Call<OrderResponse>(Post, items, new AddItemRequest(burger.Id, 3, null, [burger.Option("Mal passado")]));
        var tab = await owner.Call<TabResponse>(Post, $"service-sessions/{session.Id}/tabs", new CreateTabRequest("Bruno"));
        // The 3 × 3000 item moves to the new tab. Item tabs now differ, and the order total is
        // 4500 + 9000 = 13500.
        order = await owner.Call<OrderResponse>(Post, $"{items}/{order.Items[1].Id}/move", new MoveItemRequest(tab.Id));
        Assert.Equal([session.Tabs[0].Id, tab.Id], order.Items.Select(i => i.TabId!.Value));
        Assert.Equal(4500 + 3 * 3000, order.TotalCents);

        var key = Guid.NewGuid().ToString();
        var sent = await Kitchen.SubmitAsync(owner, order.Id, key);
        // Submitting again with the same key answers SUBMITTED with the same SubmittedAt instead
        // of submitting twice.
        Assert.Equal(("SUBMITTED", sent.SubmittedAt), ((await Kitchen.SubmitAsync(owner, order.Id, key)).Status, sent.SubmittedAt));
        // Both items land on one ticket, since they share the CHAPA station.
        Assert.Equal(2, Assert.Single(await TicketsAsync(), t => t.OrderId == order.Id).Items.Count);

        // Cancelling the 9000 item leaves 4500 on the order.
        order = await owner.Call<OrderResponse>(Post, $"{items}/{order.Items[1].Id}/cancel", new CancelRequest("cliente desistiu"));
        Assert.Equal(("CANCELLED", 4500L), (order.Items[1].Status, order.TotalCents));
        order = await owner.Call<OrderResponse>(Post, $"orders/{order.Id}/cancel", new CancelRequest("mesa foi embora"));
        // Appends a copy of the first item carrying the order's status, so one Assert.All checks
        // that every item and the order itself are CANCELLED.
        Assert.All(order.Items.Append(order.Items[0] with { Status = order.Status }), i => Assert.Equal("CANCELLED", i.Status));
        Assert.Equal(order.Status, Assert.Single(await owner.Call<List<OrderResponse>>(Get, $"orders?serviceSessionId={session.Id}")).Status);
        // The ticket of a cancelled order disappears from the production list.
        Assert.DoesNotContain(await TicketsAsync(), t => t.OrderId == order.Id);
    }

    [Fact]
    public async Task The_station_starts_completes_and_the_waiter_delivers_what_was_sent()
    {
        await StartAsync();
        // ItemsToday is read before the order because other tests in this class add items too.
        // This order adds quantities 2 and 1, hence before + 3.
        var before = (await owner.Call<ProductionSummaryResponse>(Get, "production/summary")).ItemsToday;
        var order = await owner.Call<OrderResponse>(Post, "orders", new CreateOrderRequest(session.Id, Items: [Duplo(2), Duplo(1, "Ovo")]));
        await Kitchen.SubmitAsync(owner, order.Id);
        // Single asserts that the class's server has exactly one production station, CHAPA.
        var station = Assert.Single(await owner.Call<List<ProductionStationResponse>>(Get, "production-stations"));

        var ticket = Assert.Single(await TicketsAsync($"?stationId={station.Id}"), t => t.OrderId == order.Id);
        Assert.Equal(("PENDING", "CHAPA", session.Code), (ticket.Status, ticket.StationCode, ticket.ServiceSessionCode));
        ticket = await owner.Call<TicketResponse>(Post, $"production/tickets/{ticket.Id}/start");
        Assert.All(ticket.Items, i => Assert.Equal("IN_PREPARATION", i.Status));
        // Starting the ticket moves its items, and so the order, to IN_PREPARATION. Completing the
        // ticket makes it READY.
        Assert.Equal("IN_PREPARATION", (await owner.Call<OrderResponse>(Get, $"orders/{order.Id}")).Status);
        ticket = await owner.Call<TicketResponse>(Post, $"production/tickets/{ticket.Id}/complete");
        Assert.Equal("READY", ticket.Status);

        foreach (var item in ticket.Items)
            Assert.Equal(HttpStatusCode.NoContent, (await owner.SendRawAsync(Post, $"production/items/{item.OrderItemId}/deliver")).StatusCode);
        Assert.Equal("DELIVERED", (await owner.Call<OrderResponse>(Get, $"orders/{order.Id}")).Status);
        Assert.DoesNotContain(await TicketsAsync(), t => t.Id == ticket.Id);
        Assert.Equal(before + 3, (await owner.Call<ProductionSummaryResponse>(Get, "production/summary")).ItemsToday);
    }

    [Fact]
    public async Task Choices_are_checked_against_the_menu_and_only_drafts_change()
    {
        await StartAsync();
        var order = await owner.Call<OrderResponse>(Post, "orders", new CreateOrderRequest(session.Id));
        var items = $"orders/{order.Id}/items";
        // Missing the required Ponto, picking two options in the one-pick Ponto group and ordering
        // quantity 0 fail with these codes. The quantity check fails request validation as 400.
        Assert.Equal("modifier_group_required", (await owner.SendRawAsync(Post, items, new AddItemRequest(burger.Id, 1)).RefusedWith(HttpStatusCode.UnprocessableEntity)).Code);
        Assert.Equal("modifier_group_max", (await owner.SendRawAsync(Post, items, new AddItemRequest(burger.Id, 1, null, [burger.Option("Bem passado"), burger.Option("Mal passado")])).RefusedWith(HttpStatusCode.UnprocessableEntity)).Code);
        Assert.Equal("validation_failed", (await owner.SendRawAsync(Post, items, new AddItemRequest(burger.Id, 0)).RefusedWith(HttpStatusCode.BadRequest)).Code);

        order = await owner.Call<OrderResponse>(Post, items, Duplo(1));
        // A submit sent without an idempotency key is refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await owner.SendRawAsync(Post, $"orders/{order.Id}/submit")).StatusCode);
        await Kitchen.SubmitAsync(owner, order.Id, "k-" + order.Id);
        // Once submitted, the order no longer accepts items.
        Assert.Equal("order_not_draft", (await owner.SendRawAsync(Post, items, Duplo(1)).RefusedWith(HttpStatusCode.Conflict)).Code);
        var other = await owner.Call<OrderResponse>(Post, "orders", new CreateOrderRequest(session.Id, Items: [Duplo(1)]));
        // A key already used for the first order cannot submit a different order.
        Assert.Equal("idempotency_key_reused", (await owner.SendRawAsync(Post, $"orders/{other.Id}/submit", null, "k-" + order.Id).RefusedWith(HttpStatusCode.Conflict)).Code);
        // With the kitchen board on, only a ready item is delivered.
        await owner.SendRawAsync(Post, $"production/items/{order.Items[0].Id}/deliver").RefusedWith(HttpStatusCode.Conflict);
    }

    [Fact]
    public async Task A_unit_that_only_prints_gets_a_kitchen_slip_and_delivers_straight_from_sent()
    {
        await StartAsync();
        // Switches kitchen notices to the printer. The finally block restores the screen so the
        // other tests of this class get tickets again.
        await owner.Call<OperationSettingsResponse>(Put, "units/current/operation", new OperationSettingsRequest(20, true, KitchenNotices.Printer));
        try
        {
            var order = await owner.Call<OrderResponse>(Post, "orders", new CreateOrderRequest(session.Id, Items: [Duplo(1, "Bacon")]));
            await Kitchen.SubmitAsync(owner, order.Id);
            // In printer mode no ticket is made. A print job for the order carries the station
            // code and the item's modifiers, and the item can be delivered straight from
            // SUBMITTED.
            Assert.DoesNotContain(await TicketsAsync(), t => t.OrderId == order.Id);
            var slip = Assert.Single(await owner.Call<List<PrintJobResponse>>(Get, "print-jobs"), j => j.ReferenceId == order.Id);
            Assert.Equal("CHAPA", slip.StationCode);
            Assert.Contains("Extras: Bacon", slip.Payload);
            Assert.Equal(HttpStatusCode.NoContent, (await owner.SendRawAsync(Post, $"production/items/{order.Items[0].Id}/deliver")).StatusCode);
        }
        finally
        {
            await owner.Call<OperationSettingsResponse>(Put, "units/current/operation", new OperationSettingsRequest(20, true, KitchenNotices.Screen));
        }
    }

    /// <summary>
    /// Each case gives item statuses and the expected order status, compared in wire form. No items
    /// give null, and all cancelled give CANCELLED. DRAFT with DELIVERED gives DRAFT; SUBMITTED,
    /// READY and CANCELLED give IN_PREPARATION rather than any of those three.
    /// </summary>
    [Theory]
    [InlineData("", null)]
    [InlineData("CANCELLED CANCELLED", "CANCELLED")]
    [InlineData("DRAFT DELIVERED", "DRAFT")]
    [InlineData("SUBMITTED READY CANCELLED", "IN_PREPARATION")]
    [InlineData("READY DELIVERED", "READY")]
    [InlineData("DELIVERED CANCELLED", "DELIVERED")]
    public void An_order_is_as_far_along_as_its_items(string items, string? expected)
        => Assert.Equal(expected, OrderStatusRules.Derive(items.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(WireEnum.Parse<OrderStatus>))?.ToWire());
}
