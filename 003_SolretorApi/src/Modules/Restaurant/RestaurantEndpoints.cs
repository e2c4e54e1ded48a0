/*
 * Registers the restaurant's HTTP routes on an API route group passed in by the caller. It covers
 * tables, areas, floor levels, production stations and the floor plan, each under its own
 * sub-group tagged "Restaurant". Every handler resolves a query, admin, command or floor-plan
 * service per request and passes the request's cancellation token through. Write routes run
 * Validate on their body type, and every route is gated by a permission string.
 */
using Solretor.Api.Shared;
using Solretor.Contracts;
using Solretor.ServiceDefaults;
using Microsoft.AspNetCore.Http.HttpResults;

namespace Solretor.Api.Modules.Restaurant;

public static class RestaurantEndpoints
{
    /// <summary>
    /// Extension on RouteGroupBuilder, so every path below is relative to whatever prefix the
    /// caller's group already has.
    /// </summary>
    public static void MapRestaurant(this RouteGroupBuilder api)
    {
        var tables = api.MapGroup("/tables").WithTags("Restaurant");
        tables.MapGet("/",                (RestaurantQueries queries, CancellationToken ct) => queries.TablesAsync(ct)).RequirePermission("service.read");
        // Passes the default value as the first argument, so this route takes no client input for
        // it.
        tables.MapGet("/map",             (RestaurantQueries queries, CancellationToken ct) => queries.TableMapAsync(default, ct)).RequirePermission("service.read");
        tables.MapPost("/", async (TableRequest request, RestaurantAdmin admin, CancellationToken ct) =>
        {
            var created = await admin.CreateTableAsync(request, ct);
            // The Location header is the fixed collection path, with no id appended, and the body
            // is whatever CreateTableAsync returned.
            return TypedResults.Created($"/api/v1/tables", created);
        }).Validate<TableRequest>().RequirePermission("table.manage");
        // The guid route constraint means a non-GUID id segment does not match this route at all,
        // so the handler never runs for it.
        tables.MapPut("/{id:guid}", (Guid id, TableRequest request, RestaurantAdmin admin, CancellationToken ct) => admin.UpdateTableAsync(id, request, ct)).Validate<TableRequest>().RequirePermission("table.manage");
        // Gated by service.open rather than table.manage, and calls RestaurantCommands instead of
        // the admin service.
        tables.MapPost("/{id:guid}/release", (Guid id, RestaurantCommands commands, CancellationToken ct) => commands.ReleaseTableAsync(id, ct)).RequirePermission("service.open");

        var areas = api.MapGroup("/areas").WithTags("Restaurant");
        areas.MapGet("/", (RestaurantAdmin admin, CancellationToken ct) => admin.AreasAsync(ct)).RequirePermission("service.read");
        areas.MapPost("/", async (AreaRequest request, RestaurantAdmin admin, CancellationToken ct) => { var created = await admin.CreateAreaAsync(request, ct); return TypedResults.Created($"/api/v1/areas", created); }).Validate<AreaRequest>().RequirePermission("area.manage");
        areas.MapPut("/{id:guid}", (Guid id, AreaRequest request, RestaurantAdmin admin, CancellationToken ct) => admin.UpdateAreaAsync(id, request, ct)).Validate<AreaRequest>().RequirePermission("area.manage");

        // Floor levels reuse the area.manage permission for writes instead of having their own.
        var floors = api.MapGroup("/floor-levels").WithTags("Restaurant");
        floors.MapGet("/", (RestaurantAdmin admin, CancellationToken ct) => admin.FloorsAsync(ct)).RequirePermission("service.read");
        floors.MapPost("/", async (FloorLevelRequest request, RestaurantAdmin admin, CancellationToken ct) => { var created = await admin.CreateFloorAsync(request, ct); return TypedResults.Created($"/api/v1/floor-levels", created); }).Validate<FloorLevelRequest>().RequirePermission("area.manage");
        floors.MapPut("/{id:guid}", (Guid id, FloorLevelRequest request, RestaurantAdmin admin, CancellationToken ct) => admin.UpdateFloorAsync(id, request, ct)).Validate<FloorLevelRequest>().RequirePermission("area.manage");

        // Only list and create are mapped for stations, and reading them needs production.read
        // rather than service.read.
        var stations = api.MapGroup("/production-stations").WithTags("Restaurant");
        stations.MapGet("/", (RestaurantQueries queries, CancellationToken ct) => queries.StationsAsync(ct)).RequirePermission("production.read");
        stations.MapPost("/", async (ProductionStationRequest request, RestaurantAdmin admin, CancellationToken ct) => { var created = await admin.CreateStationAsync(request, ct); return TypedResults.Created($"/api/v1/production-stations", created); }).Validate<ProductionStationRequest>().RequirePermission("station.manage");

        var floorPlan = api.MapGroup("/floor-plan").WithTags("Restaurant");
        // Reading the current plan needs table.manage, while the layout route below needs only
        // service.read.
        floorPlan.MapGet("/", (FloorPlanService service, CancellationToken ct) => service.CurrentAsync(ct)).RequirePermission("table.manage");
        floorPlan.MapGet("/layout", (FloorPlanService service, CancellationToken ct) => service.LayoutAsync(ct)).RequirePermission("service.read");
        // Saving a draft and publishing both accept a full FloorPlanDocument and run the same
        // validation.
        floorPlan.MapPut("/draft", (FloorPlanDocument document, FloorPlanService service, CancellationToken ct) => service.SaveDraftAsync(document, ct)).Validate<FloorPlanDocument>().RequirePermission("table.manage");
        // Discarding takes no body and acts only through the service's own state.
        floorPlan.MapDelete("/draft", (FloorPlanService service, CancellationToken ct) => service.DiscardDraftAsync(ct)).RequirePermission("table.manage");
        floorPlan.MapPost("/publish", (FloorPlanDocument document, FloorPlanService service, CancellationToken ct) => service.PublishAsync(document, ct)).Validate<FloorPlanDocument>().RequirePermission("table.manage");
    }
}
