// 5.10 Produção — fila de fabricação das estações de cozinha. A estação
// inicia e conclui cada ticket e entrega os itens.

namespace Solretor.Api.Modules.Production;

using Solretor.Api.Shared;
using Solretor.Contracts;
using Microsoft.EntityFrameworkCore;

public sealed class ProductionTicket : IVersioned
{
    /// <summary>
    /// Holds exactly three statuses, Pending, InPreparation and Ready, shared by every ticket
    /// through a single static array.
    /// </summary>
    public static readonly ProductionTicketStatus[] BoardStatuses =
        [ProductionTicketStatus.Pending, ProductionTicketStatus.InPreparation, ProductionTicketStatus.Ready];

    public Guid Id { get; set; }
    public Guid OrganizationId { get; set; }
    public Guid RestaurantUnitId { get; set; }
    public Guid ProductionStationId { get; set; }
    public Guid OrderId { get; set; }
    public ProductionTicketStatus Status { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset? StartedAt { get; set; }
    public DateTimeOffset? CompletedAt { get; set; }
    public long Version { get; set; }
}

/// <summary>
/// Links one order item to one ticket by ids only, and repeats OrganizationId alongside the
/// ticket's own.
/// </summary>
public sealed class ProductionTicketItem
{
    public Guid Id { get; set; }
    public Guid OrganizationId { get; set; }
    public Guid ProductionTicketId { get; set; }
    public Guid OrderItemId { get; set; }
}

public static class ProductionEndpoints
{
    /// <summary>
    /// Registers every route under /production. The two reads need production.read, start and
    /// complete need production.update, and delivering an item needs order.deliver instead.
    /// </summary>
    public static void MapProduction(this RouteGroupBuilder api)
    {
        var group = api.MapGroup("/production").WithTags("Production");

        // stationId is an optional query value; when it is absent it reaches ListOpenTicketsAsync
        // as null.
        group.MapGet("/tickets", (Guid? stationId, ProductionService service, CancellationToken ct) => service.ListOpenTicketsAsync(stationId, ct))
            .RequirePermission("production.read");
        group.MapGet("/summary", (ProductionService service, CancellationToken ct) => service.SummaryAsync(ct))
            .RequirePermission("production.read");
        // The :guid constraint means a non-GUID id matches no route, so routing answers 404 before
        // the service is called.
        group.MapPost("/tickets/{id:guid}/start", (Guid id, ProductionService service, CancellationToken ct) => service.StartAsync(id, ct))
            .RequirePermission("production.update");
        group.MapPost("/tickets/{id:guid}/complete", (Guid id, ProductionService service, CancellationToken ct) => service.CompleteAsync(id, ct))
            .RequirePermission("production.update");
        // Unlike the other routes, this one discards any service result and answers 204 with no
        // body once DeliverItemAsync completes.
        group.MapPost("/items/{itemId:guid}/deliver", async (Guid itemId, ProductionService service, CancellationToken ct) =>
        {
            await service.DeliverItemAsync(itemId, ct);
            return TypedResults.NoContent();
        })
            .RequirePermission("order.deliver");
    }
}
