/*
 * Maps the HTTP routes for comandas and service sessions onto a route group supplied by the
 * caller, and each handler passes its route values, request body and cancellation token to
 * ComandaService or ServiceSessionService. Read routes require "service.read". Opening comandas,
 * sessions and tabs, and setting a tab's customer, require "service.open". Waiter, table attach,
 * detach and transfer routes require "service.transfer". Routes that take a body run Validate for
 * that contract before the handler. Creation routes return 201 with a Location path that is
 * written out in full from "/api/v1", so a change to where the group is mounted must also be made
 * in these strings.
 */
using Solretor.Api.Shared;
using Solretor.ServiceDefaults;
using Microsoft.AspNetCore.Http.HttpResults;

namespace Solretor.Api.Modules.Service;

public static class ServiceEndpoints
{
    public static void MapService(this RouteGroupBuilder api)
    {
        var comandas = api.MapGroup("/comandas").WithTags("Service");
        comandas.MapGet("/", (ComandaService service, CancellationToken ct) =>
                service.ListAsync(ct))
            .RequirePermission("service.read");
        comandas.MapGet("/board", (ComandaService service, CancellationToken ct) =>
                service.BoardAsync(ct))
            .RequirePermission("service.read");
        // The int constraint makes a non-numeric segment fail to match this route, so the handler
        // never runs for it.
        comandas.MapGet("/{number:int}", (int number, ComandaService service, CancellationToken ct) =>
                service.FindAsync(number, ct))
            .RequirePermission("service.read");
        comandas.MapPost("/", async (Contracts.OpenComandaRequest request, ComandaService service, CancellationToken ct) =>
                {
                    var response = await service.OpenAsync(request, ct);
                    // Location comes from the number the client sent, not from the response, so it
                    // lines up with the GET /{number:int} route above.
                    return TypedResults.Created($"/api/v1/comandas/{request.Number}", response);
                })
            .Validate<Contracts.OpenComandaRequest>()
            .Produces<Contracts.ComandaResponse>(StatusCodes.Status201Created)
            .RequirePermission("service.open");

        var sessions = api.MapGroup("/service-sessions").WithTags("Service");
        sessions.MapGet("/", (ServiceSessionService service, CancellationToken ct) =>
                service.ListLiveAsync(ct))
            .RequirePermission("service.read");
        sessions.MapGet("/{id:guid}", (Guid id, ServiceSessionService service, CancellationToken ct) =>
                service.GetAsync(id, ct))
            .RequirePermission("service.read");
        sessions.MapPost("/", async (Contracts.OpenSessionRequest request, ServiceSessionService service, CancellationToken ct) =>
                await OpenedAsync(service, request, ct))
            .Validate<Contracts.OpenSessionRequest>()
            .Produces<Contracts.SessionResponse>(StatusCodes.Status201Created)
            .RequirePermission("service.open");
        sessions.MapPost("/{id:guid}/tabs", async (Guid id, Contracts.CreateTabRequest request, ServiceSessionService service, CancellationToken ct) =>
            {
                var tab = await service.CreateTabAsync(id, request, ct);
                // Location points at the parent session because no route for a single tab is
                // mapped here.
                return TypedResults.Created($"/api/v1/service-sessions/{id}", tab);
            })
            .Validate<Contracts.CreateTabRequest>()
            .RequirePermission("service.open");
        sessions.MapPut("/{id:guid}/waiter", (Guid id, Contracts.AssignWaiterRequest request, ServiceSessionService service, CancellationToken ct) =>
                service.AssignWaiterAsync(id, request, ct))
            .Validate<Contracts.AssignWaiterRequest>()
            .RequirePermission("service.transfer");
        // This route runs through ComandaService even though it sits under the session path, and
        // it takes both the session id and the tab id.
        sessions.MapPut("/{id:guid}/tabs/{tabId:guid}/customer", (Guid id, Guid tabId, Contracts.ComandaCustomerRequest request, ComandaService service, CancellationToken ct) =>
                service.SetCustomerAsync(id, tabId, request, ct))
            .Validate<Contracts.ComandaCustomerRequest>()
            .RequirePermission("service.open");
        // The null-forgiving operator does no check, so this relies on the validation filter
        // rejecting a missing TableId. If one got through, .Value would throw
        // InvalidOperationException.
        sessions.MapPost("/{id:guid}/tables", (Guid id, Contracts.AttachTableRequest request, ServiceSessionService service, CancellationToken ct) =>
                service.AttachTableAsync(id, request.TableId!.Value, ct))
            .Validate<Contracts.AttachTableRequest>()
            .RequirePermission("service.transfer");
        // This route has no body, so no Validate is chained.
        sessions.MapDelete("/{id:guid}/tables/{tableId:guid}", (Guid id, Guid tableId, ServiceSessionService service, CancellationToken ct) =>
                service.DetachTableAsync(id, tableId, ct))
            .RequirePermission("service.transfer");
        sessions.MapPost("/{id:guid}/transfer", (Guid id, Contracts.TransferTableRequest request, ServiceSessionService service, CancellationToken ct) =>
                service.TransferTableAsync(id, request, ct))
            .Validate<Contracts.TransferTableRequest>()
            .RequirePermission("service.transfer");
    }

    /// <summary>
    /// Unlike the comanda route, the Location id comes from the service's response, because the
    /// client doesn't supply the session id.
    /// </summary>
    private static async Task<IResult> OpenedAsync(ServiceSessionService service, Contracts.OpenSessionRequest request, CancellationToken ct)
    {
        var response = await service.OpenAsync(request, ct);
        return TypedResults.Created($"/api/v1/service-sessions/{response.Id}", response);
    }
}
