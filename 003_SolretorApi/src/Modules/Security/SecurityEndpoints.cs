/*
 * Registers a Security route group with two endpoints: a status read that needs system.diagnostics
 * and a recovery-key issue that needs security.recovery.
 */
using Microsoft.AspNetCore.Routing;
using Solretor.Api.Infrastructure;
using Solretor.Contracts;
using Solretor.Api.Shared;
namespace Solretor.Api.Modules.Security;
public static class SecurityEndpoints
{
    public static void MapSecurity(this RouteGroupBuilder api)
    {
        var security = api.MapGroup("/security").WithTags("Security");
        security.MapGet("/", (SecurityService service) => service.Status())
            .RequirePermission("system.diagnostics");
        security.MapPost("/recovery-key", async (SecurityService service, MesaDbContext db, CancellationToken ct) =>
        {
            var issued = service.IssueRecoveryKey();
            // Saving after IssueRecoveryKey and before returning means a failed save ends in an
            // error instead of handing out the key.
            await db.SaveChangesAsync(ct);
            return issued;
        }).RequirePermission("security.recovery");
    }
}
