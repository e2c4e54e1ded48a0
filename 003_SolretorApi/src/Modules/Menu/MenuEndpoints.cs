/*
 * Exposes HTTP endpoints for the restaurant menu and defines the stored public-menu setting row.
 * MapMenu adds two route groups to the given API group: /public-menu forwards status, enable and
 * publish calls to PublicMenuService, and /menu forwards catalog reads to MenuCatalog, edits to
 * MenuAdmin and recipe calls to StockService. Reads require "menu.read" and changes require
 * "menu.manage". Every endpoint that takes a request body also registers Validate for that body
 * type.
 */
using Solretor.Api.Modules.Stock;
using Solretor.Api.Shared;
using Solretor.Contracts;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Routing;
using Solretor.ServiceDefaults;

namespace Solretor.Api.Modules.Menu;

public static class MenuEndpoints
{
    // Public menu config: status, the enable toggle and the explicit publish.
    public static void MapMenu(this RouteGroupBuilder api)
    {
        // Both groups' paths are relative to the group passed in as api, so their final URLs
        // depend on that group's prefix.
        var menu = api.MapGroup("/public-menu").WithTags("Menu");

        menu.MapGet("/", (PublicMenuService service, CancellationToken ct) => service.StatusAsync(ct))
            .RequirePermission("menu.read");

        // Only the Enabled flag of the request body reaches the service.
        menu.MapPut("/", (PublicMenuRequest request, PublicMenuService service, CancellationToken ct) =>
                service.SetEnabledAsync(request.Enabled, ct))
            .RequirePermission("menu.manage");

        // Publishing takes no body; the service call decides what gets published.
        menu.MapPost("/publish", (PublicMenuService service, CancellationToken ct) => service.PublishNowAsync(ct))
            .RequirePermission("menu.manage");

        var group = api.MapGroup("/menu").WithTags("Menu");

        // --- Read: the catalog (categories, products). ---

        group.MapGet("/categories", (MenuCatalog catalog, CancellationToken ct) => catalog.ListCategoriesAsync(ct))
            .RequirePermission("menu.read");

        // The products list comes from ListMenuAsync, not from a products-specific method.
        group.MapGet("/products", (MenuCatalog catalog, CancellationToken ct) => catalog.ListMenuAsync(ct))
            .RequirePermission("menu.read");

        // --- Manage. ---

        group.MapPost("/categories",
                async Task<Created<CategoryResponse>> (
                    CategoryRequest request, MenuAdmin admin, CancellationToken ct) =>
                    TypedResults.Created("/api/v1/menu/categories", await admin.CreateCategoryAsync(request, ct)))
            .Validate<CategoryRequest>().RequirePermission("menu.manage");

        // As with categories, the Location header is the fixed collection path, not the new
        // product's own URL.
        group.MapPost("/products",
                async Task<Created<ProductResponse>> (
                    ProductRequest request, MenuAdmin admin, CancellationToken ct) =>
                    TypedResults.Created("/api/v1/menu/products", await admin.CreateProductAsync(request, ct)))
            .Validate<ProductRequest>().RequirePermission("menu.manage");

        // Product detail and update.
        group.MapGet("/products/{id:guid}", (Guid id, MenuAdmin admin, CancellationToken ct) => admin.DetailAsync(id, ct))
            .RequirePermission("menu.read");

        // The {id:guid} constraint stops a non-GUID id from matching this route, so the handler
        // never sees it.
        group.MapPut("/products/{id:guid}",
                (Guid id, ProductUpdateRequest request, MenuAdmin admin, CancellationToken ct) =>
                    admin.UpdateProductAsync(id, request, ct))
            .Validate<ProductUpdateRequest>().RequirePermission("menu.manage");

        // The product's recipe: read, and replaced as a whole.
        group.MapGet("/products/{id:guid}/recipe", (Guid id, StockService stock, CancellationToken ct) => stock.RecipeAsync(id, ct))
            .RequirePermission("menu.read");

        // The body is handed to ReplaceRecipeAsync, which replaces the product's whole recipe.
        group.MapPut("/products/{id:guid}/recipe",
                (Guid id, RecipeRequest request, StockService stock, CancellationToken ct) =>
                    stock.ReplaceRecipeAsync(id, request, ct))
            .Validate<RecipeRequest>().RequirePermission("menu.manage");

        // This route takes no id in its path, so whatever it targets must be identified from the
        // request body or the service.
        group.MapPut("/unit-settings", (UnitSettingRequest request, MenuAdmin admin, CancellationToken ct) =>
                admin.UpdateUnitSettingAsync(request, ct))
            .Validate<UnitSettingRequest>().RequirePermission("menu.manage");
    }
}

// An explicit, versioned public menu config row.
public sealed class PublicMenuSetting : IVersioned
{
    /// <summary>
    /// The row carries both the unit id and the organization id.
    /// </summary>
    public Guid RestaurantUnitId { get; set; }
    public Guid OrganizationId { get; set; }
    public bool Enabled { get; set; }
    public string? Url { get; set; }
    public string? ContentHash { get; set; }
    public DateTimeOffset? PublishedAt { get; set; }
    public DateTimeOffset? LastAttemptAt { get; set; }
    public string? LastError { get; set; }
    /// <summary>
    /// Required by IVersioned.
    /// </summary>
    public long Version { get; set; }
}
