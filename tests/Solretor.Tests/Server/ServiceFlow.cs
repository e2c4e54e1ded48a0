using System.Net.Http.Json;
using Solretor.Contracts;

namespace Solretor.Tests.Server;

/// <summary>
/// The steps a new restaurant takes before a bill, through the HTTP routes: a table, a product,
/// a session at the table, and an order of items sent to the kitchen.
/// </summary>
public static class ServiceFlow
{
    /// <summary>A table session with the given items (name, price, quantity) submitted to the kitchen.</summary>
    public static async Task<SessionResponse> SessionWithItemsAsync(this HttpClient client, int guests,
        (string Name, long PriceCents, int Quantity)[] items, Guid? areaId = null)
    {
        var tag = Guid.NewGuid().ToString("N")[..6];
        areaId ??= (await client.PostFor<AreaResponse>("areas", new AreaRequest("Salão " + tag))).Id;
        var table = await client.PostFor<TableResponse>("tables", new TableRequest(areaId, "M" + tag, Seats: 4));
        var category = await client.PostFor<CategoryResponse>("menu/categories", new CategoryRequest("Pratos " + tag));
        var session = await client.PostFor<SessionResponse>("service-sessions",
            new OpenSessionRequest(SessionKinds.DineIn, [table.Id], guests, null, null));
        var order = await client.PostFor<OrderResponse>("orders", new CreateOrderRequest(session.Id));
        foreach (var (name, price, quantity) in items)
        {
            var product = await client.PostFor<ProductResponse>("menu/products",
                new ProductRequest(category.Id, name + tag, name, BasePriceCents: price));
            await client.PostFor<OrderResponse>($"orders/{order.Id}/items", new AddItemRequest(product.Id, quantity));
        }
        await client.PostFor<OrderResponse>($"orders/{order.Id}/submit", null, DiningCalls.Key());
        return session;
    }

    public static Task<BillResponse> BillAsync(this HttpClient client, Guid sessionId, decimal? serviceFeeRate = null) =>
        client.PostFor<BillResponse>($"service-sessions/{sessionId}/bill", new GenerateBillRequest(serviceFeeRate));

    /// <summary>The unit's open cash session, or a new register opened with a float of 100,00.</summary>
    public static async Task<CashSessionResponse> DrawerAsync(this HttpClient client)
    {
        var current = await client.GetAsync("api/v1/cash/sessions/current");
        if (current.IsSuccessStatusCode)
            return (await current.Content.ReadFromJsonAsync<CashSessionResponse>())!;
        var register = await client.PostFor<CashRegisterResponse>("cash/registers",
            new CashRegisterRequest("CX" + Guid.NewGuid().ToString("N")[..6], "Caixa"));
        return await client.PostFor<CashSessionResponse>("cash/sessions", new OpenCashSessionRequest(register.Id, 10000));
    }

    /// <summary>
    /// Couvert on for one area, with tonight's attraction playing from an hour ago to an hour from
    /// now in the unit's own time zone.
    /// </summary>
    public static async Task<CouvertAttractionResponse> CouvertTonightAsync(this HttpClient client, Guid areaId,
        long amountCents, string payoutMode = "FULL", decimal? payoutRate = null)
    {
        var me = (await client.GetFromJsonAsync<MeResponse>("api/v1/me"))!;
        var now = TimeZoneInfo.ConvertTime(DateTimeOffset.UtcNow, TimeZoneInfo.FindSystemTimeZoneById(me.AvailableUnits[0].Timezone));
        await client.PutFor<CouvertSettingsResponse>("couvert/settings", new CouvertSettingsRequest(
            true, amountCents, "20:00", "23:00", "PER_PERSON", PayoutMode: payoutMode, PayoutRate: payoutRate, AreaIds: [areaId]));
        return await client.PutFor<CouvertAttractionResponse>("couvert/attractions", new CouvertAttractionRequest(
            DateOnly.FromDateTime(now.DateTime), "Trio Forró", now.AddHours(-1).ToString("HH:mm"), now.AddHours(1).ToString("HH:mm"), amountCents));
    }
}
