/*
 * Drives the server's stock endpoints over HTTP as a signed-in owner. Ingredients get levels
 * through entries, losses and counts. A submitted order then draws its recipe down, and
 * cancellations put it back. Each test first assigns the owner client that both helpers read, and
 * every expected balance follows by arithmetic from the quantities posted before it.
 */
using System.Net;
using Solretor.Contracts;
using static System.Net.Http.HttpMethod;

namespace Solretor.Tests.Server;

public class StockTests(ServerFixture server) : IClassFixture<ServerFixture>
{
    /// <summary>
    /// Set at the start of each test by signing in; both helpers use it, so neither may be called
    /// before that.
    /// </summary>
    private HttpClient owner = null!;

    private async Task<IngredientResponse> IngredientAsync(string name, string unit)
        => await owner.Call<IngredientResponse>(Post, "stock/ingredients", new IngredientRequest(name, unit));

    /// <summary>
    /// Reads the whole stock list and picks this ingredient's row; Single throws if the ingredient
    /// is missing or listed twice.
    /// </summary>
    private async Task<decimal> LevelAsync(Guid ingredientId)
        => (await owner.Call<List<StockLevelResponse>>(Get, "stock")).Single(l => l.IngredientId == ingredientId).Quantity;

    [Fact]
    public async Task A_manager_stocks_ingredients_and_a_submitted_order_consumes_its_recipe()
    {
        owner = await server.SignInAsync();
        var beef = await IngredientAsync("Carne moída", "KG");
        var bun = await IngredientAsync("Pão de brioche", "UN");
        Assert.Contains(bun, await owner.Call<List<IngredientResponse>>(Get, "stock/ingredients"));

        // The key sent with both beef entries makes the second post a replay: the level stays 10
        // rather than 20, and the movement history below holds a single ENTRY.
        var key = Guid.NewGuid().ToString();
        await owner.Call<StockLevelResponse>(Post, "stock/entries", new StockEntryRequest(beef.Id, 10, 42000, "Açougue"), key);
        Assert.Equal(10, (await owner.Call<StockLevelResponse>(Post, "stock/entries", new StockEntryRequest(beef.Id, 10, 42000, "Açougue"), key)).Quantity);
        await owner.Call<StockLevelResponse>(Post, "stock/entries", new StockEntryRequest(bun.Id, 24));
        Assert.Equal(9.5m, (await owner.Call<StockLevelResponse>(Post, "stock/losses", new StockLossRequest(beef.Id, 0.5m, "Venceu"))).Quantity);
        // A count sets the balance to the counted quantity rather than adding it, so 9.5 becomes
        // 9.2, recorded as an ADJUSTMENT.
        Assert.Equal(9.2m, (await owner.Call<StockLevelResponse>(Post, "stock/counts", new StockCountRequest(beef.Id, 9.2m))).Quantity);
        // A minimum of 12 against a balance of 9.2 flags the ingredient as below its minimum.
        Assert.True((await owner.Call<StockLevelResponse>(Put, $"stock/ingredients/{beef.Id}/minimum", new StockMinimumRequest(12))).BelowMinimum);

        var burger = await Kitchen.BurgerAsync(owner, [new(beef.Id, 0.2m), new(bun.Id, 1)]);
        var session = await Kitchen.CounterAsync(owner);
        var order = await owner.Call<OrderResponse>(Post, "orders", new CreateOrderRequest(session.Id, Items: [
            new AddItemRequest(burger.Id, 2, null, [burger.Option("Bem passado")]), new AddItemRequest(burger.Id, 1, null, [burger.Option("Mal passado")])]));
        // Creating the order draws nothing; stock moves only when the order is submitted.
        Assert.Equal(9.2m, await LevelAsync(beef.Id));
        order = await Kitchen.SubmitAsync(owner, order.Id);
        // Three burgers at 0.2 kg of beef and one bun each: 9.2 − 0.6 = 8.6 kg and 24 − 3 = 21
        // buns.
        Assert.Equal((8.6m, 21m), (await LevelAsync(beef.Id), await LevelAsync(bun.Id)));

        // Items cancelled after they were sent put their ingredients back, each once.
        await owner.Call<OrderResponse>(Post, $"orders/{order.Id}/items/{order.Items[1].Id}/cancel", new CancelRequest("errou o ponto"));
        // The cancelled second item is one burger: 8.6 + 0.2 = 8.8 and 21 + 1 = 22.
        Assert.Equal((8.8m, 22m), (await LevelAsync(beef.Id), await LevelAsync(bun.Id)));
        await owner.Call<OrderResponse>(Post, $"orders/{order.Id}/cancel", new CancelRequest("cliente foi embora"));
        // Cancelling the order returns only the two burgers still standing, which brings both
        // balances back to 9.2 and 24.
        Assert.Equal((9.2m, 24m), (await LevelAsync(beef.Id), await LevelAsync(bun.Id)));

        var movements = await owner.Call<List<StockMovementResponse>>(Get, $"stock/movements?ingredientId={beef.Id}");
        // Newest first: one REVERSAL and one CONSUMPTION per order item, and a single ENTRY for
        // the two keyed posts.
        Assert.Equal(["REVERSAL", "REVERSAL", "CONSUMPTION", "CONSUMPTION", "ADJUSTMENT", "LOSS", "ENTRY"], movements.Select(m => m.Kind));
        // The oldest movement, the entry, keeps its cost in cents and the name of whoever posted
        // it.
        Assert.Equal((42000L, "Dona Rosa"), (movements[^1].CostCents, movements[^1].CreatedByName));
    }

    [Fact]
    public async Task Units_are_fixed_once_used_and_only_active_ingredients_move()
    {
        owner = await server.SignInAsync();
        // A unit outside the accepted set is refused with 400, and nothing is created.
        Assert.Equal("validation_failed", (await owner.SendRawAsync(Post, "stock/ingredients", new IngredientRequest("Óleo", "galão")).RefusedWith(HttpStatusCode.BadRequest)).Code);
        var oil = await IngredientAsync("Óleo", "L");
        var path = $"stock/ingredients/{oil.Id}";
        // While the ingredient has no movements, both its name and its unit may be changed.
        oil = await owner.Call<IngredientResponse>(Put, path, new IngredientRequest("Óleo de soja", "ML"));
        Assert.Equal(("Óleo de soja", "ML"), (oil.Name, oil.Unit));

        await owner.Call<StockLevelResponse>(Post, "stock/counts", new StockCountRequest(oil.Id, 900));
        // Once a movement exists the unit is fixed, and changing it is refused with 422.
        Assert.Equal("unit_in_use", (await owner.SendRawAsync(Put, path, new IngredientRequest("Óleo de soja", "L")).RefusedWith(HttpStatusCode.UnprocessableEntity)).Code);
        // A count that matches the balance records nothing.
        await owner.Call<StockLevelResponse>(Post, "stock/counts", new StockCountRequest(oil.Id, 900));
        Assert.Single(await owner.Call<List<StockMovementResponse>>(Get, $"stock/movements?ingredientId={oil.Id}"));

        // The third argument deactivates the ingredient, after which a loss posted against it is
        // refused.
        await owner.Call<IngredientResponse>(Put, path, new IngredientRequest("Óleo de soja", "ML", false));
        Assert.Equal("ingredient_inactive", (await owner.SendRawAsync(Post, "stock/losses", new StockLossRequest(oil.Id, 100, "Queimou")).RefusedWith(HttpStatusCode.UnprocessableEntity)).Code);
    }
}
