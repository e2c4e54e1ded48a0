/*
 * Registers the stock HTTP routes under a "/stock" subgroup of the route group it is given. Each
 * handler only binds route, query, header and body values and hands them, with the request's
 * cancellation token, to StockService. Every write route also runs Validate for its own request
 * type before the permission check.
 */
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc;
using Solretor.Api.Shared;
using Solretor.Contracts;
using Solretor.ServiceDefaults;

namespace Solretor.Api.Modules.Stock;

/// Rotas de estoque. Leitura exige `stock.read`; escrita, `stock.manage`.
public static class StockEndpoints
{
    public static void MapStock(this RouteGroupBuilder api)
    {
        var stock = api.MapGroup("/stock").WithTags("Stock");
        stock.MapGet("/", (StockService service, CancellationToken ct) => service.LevelsAsync(ct))
            .RequirePermission("stock.read");
        // ingredientId and limit are optional query-string values, and each arrives as null when
        // omitted, so any filtering and defaulting happens inside MovementsAsync.
        stock.MapGet("/movements", (Guid? ingredientId, int? limit, StockService service, CancellationToken ct)
                => service.MovementsAsync(ingredientId, limit, ct))
            .RequirePermission("stock.read");
        stock.MapGet("/ingredients", (StockService service, CancellationToken ct) => service.IngredientsAsync(ct))
            .RequirePermission("stock.read");
        // The 201 Location header always points at the ingredient list path rather than the new
        // ingredient, while the body carries whatever CreateIngredientAsync returns.
        stock.MapPost("/ingredients", async (IngredientRequest request, StockService service, CancellationToken ct) =>
                TypedResults.Created("/api/v1/stock/ingredients", await service.CreateIngredientAsync(request, ct)))
            .Validate<IngredientRequest>()
            .RequirePermission("stock.manage");
        // The guid route constraint means a non-GUID id segment never reaches this handler,
        // because routing finds no match.
        stock.MapPut("/ingredients/{id:guid}", (Guid id, IngredientRequest request, StockService service, CancellationToken ct)
                => service.UpdateIngredientAsync(id, request, ct))
            .Validate<IngredientRequest>()
            .RequirePermission("stock.manage");
        stock.MapPut("/ingredients/{id:guid}/minimum", (Guid id, StockMinimumRequest request, StockService service, CancellationToken ct)
                => service.SetMinimumAsync(id, request, ct))
            .Validate<StockMinimumRequest>()
            .RequirePermission("stock.manage");
        // Entries accept an optional Idempotency-Key header (ADR-022).
        stock.MapPost("/entries", (
            [FromHeader(Name = "Idempotency-Key")] string? idempotencyKey,
            StockEntryRequest request,
            StockService service,
            CancellationToken ct) => service.EntryAsync(request, idempotencyKey, ct))
            .Validate<StockEntryRequest>()
            .RequirePermission("stock.manage");
        // Unlike entries, losses and counts take no Idempotency-Key header, so the service gets
        // only the validated body.
        stock.MapPost("/losses", (
            StockLossRequest request,
            StockService service,
            CancellationToken ct) => service.LossAsync(request, ct))
            .Validate<StockLossRequest>()
            .RequirePermission("stock.manage");
        stock.MapPost("/counts", (
            StockCountRequest request,
            StockService service,
            CancellationToken ct) => service.CountAsync(request, ct))
            .Validate<StockCountRequest>()
            .RequirePermission("stock.manage");
    }
}
