/*
 * Maps a "/units" group under the group it is given. The list route needs "service.read" and every
 * write route needs "unit.manage". Each handler hands the request straight to UnitAdmin and
 * returns its result. The two "current" routes take no unit id in the path, so UnitAdmin decides
 * which unit they change.
 */
using Solretor.Api.Shared;
using Solretor.Contracts;
using Solretor.ServiceDefaults;
using Microsoft.AspNetCore.Http.HttpResults;

namespace Solretor.Api.Modules.Tenancy;

/*
 * Unidades do restaurante: listar, criar uma casa nova e ajustar a operação
 * e a faixa de comandas da casa atual.
 */
public static class TenancyEndpoints
{
    public static void MapTenancy(this RouteGroupBuilder api)
    {
        var units = api.MapGroup("/units")
            .WithTags("Tenancy");

        units.MapGet("/", async (UnitAdmin admin, CancellationToken ct) => await admin.ListAsync(ct))
            .RequirePermission("service.read");
        units.MapPost("/", async (UnitRequest request, UnitAdmin admin, CancellationToken ct) =>
            {
                var created = await admin.CreateAsync(request, ct);
                // This returns 201, and the Location header always points to the collection path
                // rather than to the new unit.
                return TypedResults.Created("/api/v1/units", created);
            })
            .Validate<UnitRequest>()
            .RequirePermission("unit.manage");

        units.MapPut("/current/operation", async (OperationSettingsRequest request, UnitAdmin admin, CancellationToken ct) =>
                await admin.UpdateOperationAsync(request, ct))
            .Validate<OperationSettingsRequest>()
            .RequirePermission("unit.manage");

        units.MapPut("/current/comanda-range", async (ComandaRangeRequest request, UnitAdmin admin, CancellationToken ct) =>
                await admin.UpdateComandaRangeAsync(request, ct))
            .Validate<ComandaRangeRequest>()
            .RequirePermission("unit.manage");
    }
}
