using Solretor.Contracts;

namespace Solretor.Tests.Server;

/// <summary>
/// A sale as the till makes one, through the routes: a station, a table and a dish, a table
/// session with one order sent to the kitchen, its bill, a cash payment and the close.
/// </summary>
public static class SaleFlow
{
    /// <summary>An open cash session on a new register, so cash can be taken.</summary>
    public static async Task<CashSessionResponse> OpenCashAsync(HttpClient owner, long floatCents = 0)
    {
        var register = await owner.PostFor<CashRegisterResponse>("cash/registers", new CashRegisterRequest("CX" + Tag(), "Caixa"));
        return await owner.PostFor<CashSessionResponse>("cash/sessions", new OpenCashSessionRequest(register.Id, floatCents));
    }

    /// <summary>Sells one dish of <paramref name="priceCents"/> at a new table and returns the closed bill.</summary>
    public static async Task<BillResponse> SellAsync(HttpClient owner, long priceCents, string? stationCode = null)
    {
        var (session, _) = await OrderAsync(owner, priceCents, stationCode);
        var bill = await owner.PostFor<BillResponse>($"service-sessions/{session.Id}/bill", new GenerateBillRequest(0m));
        await owner.PostFor<PaymentResponse>($"bills/{bill.Id}/payments", new RegisterPaymentRequest(PaymentMethods.Cash, bill.TotalCents), DiningCalls.Key());
        return await owner.PostFor<BillResponse>($"bills/{bill.Id}/close");
    }

    /// <summary>Opens a new table and sends one dish of <paramref name="priceCents"/> to the kitchen.</summary>
    public static async Task<(SessionResponse Session, OrderResponse Order)> OrderAsync(HttpClient owner, long priceCents, string? stationCode = null)
    {
        var tag = Tag();
        var area = await owner.PostFor<AreaResponse>("areas", new AreaRequest("Salão " + tag));
        var table = await owner.PostFor<TableResponse>("tables", new TableRequest(area.Id, "M" + tag));
        stationCode ??= (await owner.PostFor<ProductionStationResponse>("production-stations", new ProductionStationRequest("COZ" + tag, "Cozinha"))).Code;
        var category = await owner.PostFor<CategoryResponse>("menu/categories", new CategoryRequest("Pratos " + tag));
        var product = await owner.PostFor<ProductResponse>("menu/products", new ProductRequest(category.Id, "SKU" + tag, "Moqueca", BasePriceCents: priceCents, DefaultStationCode: stationCode));
        var session = await owner.PostFor<SessionResponse>("service-sessions", new OpenSessionRequest(SessionKinds.DineIn, [table.Id], 2, null, null));
        var order = await owner.PostFor<OrderResponse>("orders", new CreateOrderRequest(session.Id, Items: [new AddItemRequest(product.Id, 1)]));
        return (session, await owner.PostFor<OrderResponse>($"orders/{order.Id}/submit", null, DiningCalls.Key()));
    }

    /// <summary>A new person of <paramref name="role"/>, signed in.</summary>
    public static async Task<HttpClient> StaffAsync(ServerFixture server, HttpClient owner, string role)
    {
        var login = role.ToLowerInvariant() + Tag().ToLowerInvariant();
        await owner.PostFor<PersonResponse>("people", new PersonRequest("Pessoa " + login, login, "senha-forte-9", role));
        return await server.SignInAsync(login, "senha-forte-9");
    }

    public static string Tag() => Guid.NewGuid().ToString("N")[..6].ToUpperInvariant();
}
