/*
 * Maps the cash routes under a "/cash" group: listing and creating registers, reading the current
 * or a given drawer session, opening a session, recording movements and closing it. Every handler
 * passes its work to CashRegisterService, and every route is wrapped with a permission check.
 * Routes that take a body also run RequestValidation for that request type, inside the permission
 * wrapper.
 */
using Solretor.Api.Shared;
using Solretor.Contracts;
using Solretor.ServiceDefaults;

namespace Solretor.Api.Modules.Cash;

/// <summary>
/// The cash register's registers and drawer sessions, exposed as an API.
/// </summary>
public static class CashEndpoints
{
    public static void MapCash(this RouteGroupBuilder api)
    {
        var group = api.MapGroup("/cash").WithTags("Cash register");

        EndpointConventions.RequirePermission(group.MapGet("/registers", async (CashRegisterService service, CancellationToken ct) =>
            await service.ListRegistersAsync(ct)), "cash.read");

        // Creating a register requires "unit.manage" rather than one of the "cash." permissions.
        EndpointConventions.RequirePermission(RequestValidation.Validate<CashRegisterRequest>(group.MapPost("/registers", async (CashRegisterRequest request, CashRegisterService service, CancellationToken ct) =>
        {
            CashRegisterResponse created = await service.CreateRegisterAsync(request, ct);
            // The Location header points at the registers collection, not at the new register,
            // since no id is put into the path.
            return TypedResults.Created("/api/v1/cash/registers", created);
        })), "unit.manage");

        EndpointConventions.RequirePermission(group.MapGet("/sessions/current", async (CashRegisterService service, CancellationToken ct) =>
            await service.CurrentAsync(ct)), "cash.read");

        // The guid constraint means a segment that is not a GUID does not match this route.
        EndpointConventions.RequirePermission(group.MapGet("/sessions/{id:guid}", async (Guid id, CashRegisterService service, CancellationToken ct) =>
            await service.GetAsync(id, ct)), "cash.read");

        EndpointConventions.RequirePermission(RequestValidation.Validate<OpenCashSessionRequest>(group.MapPost("/sessions", async (OpenCashSessionRequest request, CashRegisterService service, CancellationToken ct) =>
        {
            CashSessionResponse created = await service.OpenSessionAsync(request, ct);
            // The Location header uses the new session's Id, giving "/api/v1/cash/sessions/{Id}".
            return TypedResults.Created($"/api/v1/cash/sessions/{created.Id}", created);
        })), "cash.open");

        EndpointConventions.RequirePermission(RequestValidation.Validate<CashMovementRequest>(group.MapPost("/sessions/{id:guid}/movements", async (Guid id, CashMovementRequest request, CashRegisterService service, CancellationToken ct) =>
            await service.MovementAsync(id, request, ct))), "cash.movement");

        // The session id comes from the route and the close details from the validated body.
        EndpointConventions.RequirePermission(RequestValidation.Validate<CloseCashSessionRequest>(group.MapPost("/sessions/{id:guid}/close", async (Guid id, CloseCashSessionRequest request, CashRegisterService service, CancellationToken ct) =>
            await service.CloseAsync(id, request, ct))), "cash.close");
    }
}
