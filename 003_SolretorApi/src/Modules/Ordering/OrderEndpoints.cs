/*
 * Maps the ordering HTTP API onto a `/orders` sub-group of the supplied route group, and hands
 * each request to an `OrderService` injected per request. Handlers return whatever the service
 * returns, except order creation, which wraps the draft in a 201 response. Endpoints that take a
 * request body run `Validate<T>` before the handler. Reads need `order.read`, item edits
 * `order.create`, submit `order.submit`, and cancels `order.cancel`.
 */
using Solretor.Api.Shared;
using Solretor.Contracts;
using Solretor.ServiceDefaults;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc;

namespace Solretor.Api.Modules.Ordering;

public static class OrderEndpoints
{
    public static void MapOrdering(this RouteGroupBuilder api)
    {
        var g = api.MapGroup("/orders").WithTags("Ordering");

        // `serviceSessionId` is not a route value, so it binds from the query string, for example
        // `/orders?serviceSessionId=...`.
        g.MapGet("/", async (Guid serviceSessionId, OrderService service, CancellationToken ct) =>
            await service.ListBySessionAsync(serviceSessionId, ct))
            .RequirePermission("order.read");

        // The `:guid` constraint means a non-GUID id does not match this route.
        g.MapGet("/{id:guid}", async (Guid id, OrderService service, CancellationToken ct) =>
            await service.GetAsync(id, ct))
            .RequirePermission("order.read");

        g.MapPost("/", async (CreateOrderRequest request, OrderService service, CancellationToken ct) =>
        {
            var created = await service.CreateDraftAsync(request, ct);
            // The Location URL is a literal string and does not follow the group prefix, so it
            // must be updated if the route path changes.
            return TypedResults.Created($"/api/v1/orders/{created.Id}", created);
        }).Validate<CreateOrderRequest>().RequirePermission("order.create");

        g.MapPost("/{id:guid}/items", async (Guid id, AddItemRequest request, OrderService service, CancellationToken ct) =>
            await service.AddItemAsync(id, request, ct))
            .Validate<AddItemRequest>().RequirePermission("order.create");

        g.MapPut("/{id:guid}/items/{itemId:guid}", async (Guid id, Guid itemId, UpdateItemRequest request, OrderService service, CancellationToken ct) =>
            await service.UpdateItemAsync(id, itemId, request, ct))
            .Validate<UpdateItemRequest>().RequirePermission("order.create");

        g.MapDelete("/{id:guid}/items/{itemId:guid}", async (Guid id, Guid itemId, OrderService service, CancellationToken ct) =>
            await service.RemoveItemAsync(id, itemId, ct))
            .RequirePermission("order.create");

        // The `Idempotency-Key` request header is passed unchanged to `SubmitAsync`.
        g.MapPost("/{id:guid}/submit", async (Guid id, [FromHeader(Name = "Idempotency-Key")] string idempotencyKey, OrderService service, CancellationToken ct) =>
            await service.SubmitAsync(id, idempotencyKey, ct))
            .RequirePermission("order.submit");

        g.MapPost("/{id:guid}/cancel", async (Guid id, CancelRequest request, OrderService service, CancellationToken ct) =>
            await service.CancelOrderAsync(id, request.Reason, ct))
            .Validate<CancelRequest>().RequirePermission("order.cancel");

        // `TabId.Value` throws if `TabId` is null, so the handler needs a non-null `TabId` when it
        // runs.
        g.MapPost("/{id:guid}/items/{itemId:guid}/move", async (Guid id, Guid itemId, MoveItemRequest request, OrderService service, CancellationToken ct) =>
            await service.MoveItemAsync(id, itemId, request.TabId.Value, ct))
            .Validate<MoveItemRequest>().RequirePermission("order.create");

        g.MapPost("/{id:guid}/items/{itemId:guid}/cancel", async (Guid id, Guid itemId, CancelRequest request, OrderService service, CancellationToken ct) =>
            await service.CancelItemAsync(id, itemId, request.Reason, ct))
            .Validate<CancelRequest>().RequirePermission("order.cancel");
    }
}
