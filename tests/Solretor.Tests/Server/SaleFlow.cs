using System.Net.Http.Json;
using System.Text.Json;
using Solretor.Contracts;

namespace Solretor.Tests.Server;

/// <summary>
/// A sale as the till makes one, through the routes: a station, a table and a dish, a table
/// session with one order sent to the kitchen, its bill, a cash payment and the close.
/// </summary>
public static class SaleFlow
{
    public static async Task<T> Reply<T>(this Task<HttpResponseMessage> call) => Read<T>(await Expect(call, null));

    public static async Task<ApiErrorBody> Refused(this Task<HttpResponseMessage> call, int status) => Read<ApiErrorBody>(await Expect(call, status));

    /// <summary>The body of a reply that succeeded, or else had the given status.</summary>
    private static async Task<string> Expect(Task<HttpResponseMessage> call, int? status)
    {
        using var response = await call;
        var body = await response.Content.ReadAsStringAsync();
        Assert.True(status is null ? response.IsSuccessStatusCode : (int)response.StatusCode == status,
            $"{(int)response.StatusCode} {response.RequestMessage?.RequestUri}: {body}");
        return body;
    }

    private static T Read<T>(string body) => JsonSerializer.Deserialize<T>(body, JsonSerializerOptions.Web)!;

    /// <summary>POST or PUT under api/v1 and the reply's body, after checking it succeeded.</summary>
    public static Task<T> PostFor<T>(this HttpClient client, string path, object? body = null) =>
        (body is null ? client.PostAsync("api/v1/" + path, null) : client.PostAsJsonAsync("api/v1/" + path, body)).Reply<T>();

    public static Task<T> PutFor<T>(this HttpClient client, string path, object body) => client.PutAsJsonAsync("api/v1/" + path, body).Reply<T>();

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
        await Once(owner, $"api/v1/bills/{bill.Id}/payments", new RegisterPaymentRequest(PaymentMethods.Cash, bill.TotalCents)).Reply<PaymentResponse>();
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
        return (session, await Once(owner, $"api/v1/orders/{order.Id}/submit", null).Reply<OrderResponse>());
    }

    /// <summary>A new person of <paramref name="role"/>, signed in.</summary>
    public static async Task<HttpClient> StaffAsync(ServerFixture server, HttpClient owner, string role)
    {
        var login = role.ToLowerInvariant() + Tag().ToLowerInvariant();
        await owner.PostFor<PersonResponse>("people", new PersonRequest("Pessoa " + login, login, "senha-forte-9", role));
        return await server.SignInAsync(login, "senha-forte-9");
    }

    /// <summary>A POST with its Idempotency-Key, as the desktop sends payments and kitchen submissions.</summary>
    private static Task<HttpResponseMessage> Once(HttpClient owner, string path, object? body)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, path) { Content = body is null ? null : JsonContent.Create(body) };
        request.Headers.Add("Idempotency-Key", Guid.NewGuid().ToString());
        return owner.SendAsync(request);
    }

    public static string Tag() => Guid.NewGuid().ToString("N")[..6].ToUpperInvariant();
}
