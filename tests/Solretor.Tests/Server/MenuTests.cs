/*
 * Exercises menu management, stock ingredients, recipes and the public menu through the API.
 * MenuTests runs against a server with no public-menu endpoint, so the public menu stays off and
 * reports why. MenuHostFixture supplies that endpoint as a loopback HttpListener. The listener
 * stores each PUT body by path, serves it on GET and drops it on DELETE. PublicMenuTests uses it
 * to publish, read back and withdraw the menu, and counts PUTs to show that a menu is resent only
 * after it changes.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using Microsoft.Extensions.DependencyInjection;
using Solretor.Api.Modules.Menu;
using Solretor.Contracts;
using static System.Net.Http.HttpMethod;

namespace Solretor.Tests.Server;

public class MenuTests(ServerFixture server) : IClassFixture<ServerFixture>
{
    [Fact]
    public async Task A_manager_builds_a_product_with_options_prices_it_for_the_unit_and_gives_it_a_recipe()
    {
        var owner = await server.SignInAsync();
        var burger = await Kitchen.BurgerAsync(owner);
        Assert.Equal(["Simples", "Duplo"], burger.Variations.Select(v => v.Name));
        // Each tuple is min, max, required and option count. Ponto must pick exactly one of two
        // options; Extras allows up to two of two.
        Assert.Equal([(1, 1, true, 2), (0, 2, false, 2)], burger.ModifierGroups.Select(g => (g.MinSelect, g.MaxSelect, g.Required, g.Options.Count)));
        var drinks = await owner.Call<CategoryResponse>(Post, "menu/categories", new CategoryRequest(" Bebidas ", 2));
        // The name is sent padded and read back trimmed, as the last category in the list.
        Assert.Equal("Bebidas", (await owner.Call<List<CategoryResponse>>(Get, "menu/categories"))[^1].Name);

        var edited = await owner.Call<ProductResponse>(Put, $"menu/products/{burger.Id}", new ProductUpdateRequest(drinks.Id, "XB", "X-Burger da casa", null, 3200, "CHAPA"));
        Assert.Equal(("Bebidas", "X-Burger da casa", 3200L), (edited.CategoryName, edited.Name, edited.PriceCents));
        var bar = await owner.Call<ProductionStationResponse>(Post, "production-stations", new ProductionStationRequest("BAR", "Bar"));
        // The unit setting overrides the price (3500) and the station for this unit. The second
        // call omits the price, so the price falls back to the product's 3200 while the station
        // stays bar.
        var priced = await owner.Call<ProductResponse>(Put, "menu/unit-settings", new UnitSettingRequest(burger.Id, 3500, true, bar.Id));
        Assert.Equal((3500L, bar.Id), (priced.PriceCents, priced.ProductionStationId));
        priced = await owner.Call<ProductResponse>(Put, "menu/unit-settings", new UnitSettingRequest(burger.Id, ProductionStationId: bar.Id));
        Assert.Equal(3200L, priced.PriceCents);

        var beef = await owner.Call<IngredientResponse>(Post, "stock/ingredients", new IngredientRequest("Carne", "kg"));
        var bun = await owner.Call<IngredientResponse>(Post, "stock/ingredients", new IngredientRequest("Pão", "UN"));
        // The unit "kg" comes back as "KG", and a second read of the recipe returns the same
        // items.
        var recipe = await owner.Call<RecipeResponse>(Put, $"menu/products/{burger.Id}/recipe", new RecipeRequest([new(beef.Id, 0.18m), new(bun.Id, 1)]));
        Assert.Equal([("Carne", "KG", 0.18m), ("Pão", "UN", 1m)], recipe.Items.Select(i => (i.IngredientName, i.Unit, i.Quantity)));
        Assert.Equal(recipe.Items, (await owner.Call<RecipeResponse>(Get, $"menu/products/{burger.Id}/recipe")).Items);

        var detail = await owner.Call<ProductDetailResponse>(Get, $"menu/products/{burger.Id}");
        // The detail keeps the base price apart from the unit override. The override is now null,
        // so the effective price equals the base 3200.
        Assert.Equal((3200L, null, 3200L, bar.Id, 2), (detail.BasePriceCents, detail.UnitPriceCents, detail.EffectivePriceCents, detail.UnitProductionStationId, detail.Recipe.Count));
    }

    [Fact]
    public async Task Bad_groups_duplicate_ingredients_and_unavailable_products_are_refused()
    {
        var owner = await server.SignInAsync();
        var category = await owner.Call<CategoryResponse>(Post, "menu/categories", new CategoryRequest("Porções"));
        // A group asking for at least 3 of at most 2 options is refused. The list check that
        // follows shows the whole product was not created.
        Assert.Equal("invalid_modifier_group", (await owner.SendRawAsync(Post, "menu/products",
            new ProductRequest(category.Id, "FR", "Fritas", BasePriceCents: 2000, ModifierGroups: [new("Molhos", 3, 2)])).RefusedWith(HttpStatusCode.UnprocessableEntity)).Code);
        Assert.DoesNotContain(await owner.Call<List<ProductResponse>>(Get, "menu/products"), p => p.Sku == "FR");

        var fries = await owner.Call<ProductResponse>(Post, "menu/products", new ProductRequest(category.Id, "FR", "Fritas", BasePriceCents: 2000));
        var potato = await owner.Call<IngredientResponse>(Post, "stock/ingredients", new IngredientRequest("Batata", "KG"));
        var recipe = $"menu/products/{fries.Id}/recipe";
        // Listing the same ingredient twice is refused with 422, while an ingredient id that does
        // not exist gets 404.
        Assert.Equal("duplicated_ingredient", (await owner.SendRawAsync(Put, recipe, new RecipeRequest([new(potato.Id, 0.3m), new(potato.Id, 0.1m)])).RefusedWith(HttpStatusCode.UnprocessableEntity)).Code);
        Assert.Equal("not_found", (await owner.SendRawAsync(Put, recipe, new RecipeRequest([new(Guid.NewGuid(), 0.3m)])).RefusedWith(HttpStatusCode.NotFound)).Code);

        // Once the product is marked unavailable for the unit, adding it to a new counter order
        // fails with product_unavailable.
        Assert.False((await owner.Call<ProductResponse>(Put, "menu/unit-settings", new UnitSettingRequest(fries.Id, Available: false))).Available);
        var session = await Kitchen.CounterAsync(owner);
        Assert.Equal("product_unavailable", (await owner.SendRawAsync(Post, "orders",
            new CreateOrderRequest(session.Id, Items: [new AddItemRequest(fries.Id, 1)])).RefusedWith(HttpStatusCode.UnprocessableEntity)).Code);
    }

    [Fact]
    public async Task Without_a_menu_host_the_public_menu_stays_off_and_says_why()
    {
        var owner = await server.SignInAsync();
        var status = await owner.Call<PublicMenuStatusResponse>(Get, "public-menu");
        Assert.False(status.Enabled);
        // With no endpoint configured, the status is off and its last error names the missing
        // setting. Both enabling and publishing are refused with public_menu_unconfigured.
        Assert.Contains(PublicMenuService.EndpointKey, status.LastError);
        Assert.Equal("public_menu_unconfigured", (await owner.SendRawAsync(Put, "public-menu", new PublicMenuRequest(true)).RefusedWith(HttpStatusCode.UnprocessableEntity)).Code);
        Assert.Equal("public_menu_unconfigured", (await owner.SendRawAsync(Post, "public-menu/publish").RefusedWith(HttpStatusCode.UnprocessableEntity)).Code);
    }
}

/// <summary>
/// The server with a public-menu host: a loopback HttpListener standing in for it, which keeps what
/// is PUT under its path, returns it on GET and forgets it on DELETE.
/// </summary>
public sealed class MenuHostFixture : ServerFixture
{
    private readonly HttpListener host = new();
    public ConcurrentDictionary<string, byte[]> Stored { get; } = new();
    /// <summary>
    /// Counts PUTs served. It is raised with Interlocked because the serving loop and the test code
    /// run apart.
    /// </summary>
    public int Puts;
    public string Endpoint { get; }

    /// <summary>
    /// Finds a free loopback port by starting a TcpListener on port 0 and stopping it. The
    /// HttpListener then takes that port, and the serving loop starts without being awaited.
    /// </summary>
    public MenuHostFixture()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Endpoint = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/menus/";
        probe.Stop();
        host.Prefixes.Add(Endpoint);
        host.Start();
        _ = ServeAsync();
    }

    /// <summary>
    /// Handing the listener's address to the server under the public-menu endpoint key makes
    /// published menus land in this listener.
    /// </summary>
    protected override IEnumerable<string> Settings => [$"{PublicMenuService.EndpointKey}={Endpoint}"];

    private async Task ServeAsync()
    {
        while (host.IsListening)
        {
            HttpListenerContext context;
            // GetContextAsync throws once the listener is closed, which ends the loop.
            try { context = await host.GetContextAsync(); } catch (Exception) { return; }
            var (request, response) = (context.Request, context.Response);
            var path = request.Url!.AbsolutePath;
            // A PUT keeps the whole body under its absolute path, replacing any earlier menu at
            // that path. A GET of a stored path keeps the default 200 status.
            if (request.HttpMethod == "PUT")
            {
                var body = new MemoryStream();
                await request.InputStream.CopyToAsync(body);
                (Stored[path], response.StatusCode) = (body.ToArray(), 204);
                Interlocked.Increment(ref Puts);
            }
            else if (request.HttpMethod == "DELETE")
                response.StatusCode = Stored.TryRemove(path, out _) ? 204 : 404;
            else if (Stored.TryGetValue(path, out var menu))
                await response.OutputStream.WriteAsync(menu);
            else
                response.StatusCode = 404;
            // Closing the response sends it to the client.
            response.Close();
        }
    }

    /// <summary>
    /// Closes the listener first so the serving loop stops before the server itself is disposed.
    /// </summary>
    public override async Task DisposeAsync()
    {
        host.Close();
        await base.DisposeAsync();
    }
}

public class PublicMenuTests(MenuHostFixture server) : IClassFixture<MenuHostFixture>
{
    [Fact]
    public async Task A_manager_turns_the_public_menu_on_publishes_it_and_takes_it_down()
    {
        var owner = await server.SignInAsync();
        var burger = await Kitchen.BurgerAsync(owner);
        // Publishing before the public menu is enabled is refused with public_menu_disabled.
        Assert.Equal("public_menu_disabled", (await owner.SendRawAsync(Post, "public-menu/publish").RefusedWith(HttpStatusCode.UnprocessableEntity)).Code);

        var status = await owner.Call<PublicMenuStatusResponse>(Put, "public-menu", new PublicMenuRequest(true));
        // Enabling alone publishes nothing yet, so PublishedAt is still null.
        Assert.Equal((true, null), (status.Enabled, status.PublishedAt));
        status = await owner.Call<PublicMenuStatusResponse>(Post, "public-menu/publish");
        Assert.Null(status.LastError);
        Assert.StartsWith(server.Endpoint, status.Url);
        Assert.NotEmpty(status.QrModules!);

        // The published URL is absolute and under the listener's endpoint, so it is fetched from
        // the host directly. The single product has the base price 3000, and the Duplo variation
        // costs 3800 (3000 + 800).
        var menu = (await server.Client.GetFromJsonAsync<PublishedMenuRequest>(status.Url))!;
        var product = Assert.Single(Assert.Single(menu.Categories).Products);
        Assert.Equal(("Matriz", "X-Burger", 3000L), (menu.UnitName, product.Name, product.PriceCents));
        Assert.Equal([3000L, 3800L], product.Variations.Select(v => v.PriceCents));

        // The periodic worker sends the menu again only when it changed.
        var puts = server.Puts;
        // Runs one publish for the unit the way the periodic worker would, in its own DI scope.
        async Task TickAsync()
        {
            await using var scope = server.App.Services.CreateAsyncScope();
            await scope.ServiceProvider.GetRequiredService<PublicMenuService>().PublishAsync(menu.UnitId, default);
        }
        await TickAsync();
        // Nothing changed since the last publish, so no PUT reached the host.
        Assert.Equal(puts, server.Puts);
        await owner.Call<ProductResponse>(Put, "menu/unit-settings", new UnitSettingRequest(burger.Id, 2800));
        await TickAsync();
        // The unit price of 2800 changes the menu, so exactly one more PUT is sent, and the stored
        // copy shows the new price.
        Assert.Equal(puts + 1, server.Puts);
        Assert.Equal(2800, (await server.Client.GetFromJsonAsync<PublishedMenuRequest>(status.Url))!.Categories[0].Products[0].PriceCents);

        status = await owner.Call<PublicMenuStatusResponse>(Put, "public-menu", new PublicMenuRequest(false));
        Assert.Equal((false, null), (status.Enabled, status.Url));
        // Turning the menu off clears its URL and deletes the stored copy from the host.
        Assert.Empty(server.Stored);
    }
}
