using Solretor.Api.Shared;
using Solretor.Contracts;
using Solretor.ServiceDefaults;

namespace Solretor.Api.Modules.Licensing;

/// <summary>
/// The front office's view of its own license: current state, import,
/// activation request export, and the manual renewal trigger. Everything is
/// available offline; activation and renewal only need the network when the
/// operator asks for it.
/// </summary>
public static class LicensingEndpoints
{
    public static void MapLicensing(this RouteGroupBuilder api)
    {
        var group = api.MapGroup("/license").WithTags("Licensing");

        group.MapGet("/", (LicenseService service) => service.Status())
            .RequirePermission("system.diagnostics");

        // Importing a license grants or restricts what the whole installation
        // may do, so it requires the license management permission.
        group.MapPut("/", async (ImportLicenseRequest request, LicenseService service,
                TenantContext tenant, CancellationToken ct) =>
        {
            // The imported snapshot is discarded, and Status() reads current again; a refresh
            // running in between could change the answer.
            await service.ImportAsync(request.LicenseFile, tenant.UserId, ct);
            return service.Status();
        })
        .Validate<ImportLicenseRequest>()
        .RequirePermission("license.manage");

        group.MapGet("/activation-request", (LicenseService service, CancellationToken ct) =>
                service.ActivationRequestAsync(ct))
            .RequirePermission("license.manage");

        group.MapPost("/activate", async (ActivateLicenseRequest request, OnlineLicensing online,
                LicenseService service, TenantContext tenant, CancellationToken ct) =>
        {
            // Returns the status even when activation changed nothing, so the operator sees the
            // result in one response.
            await online.ActivateAsync(request.Code, tenant.UserId, ct);
            return service.Status();
        })
        .Validate<ActivateLicenseRequest>()
        .RequirePermission("license.manage");

        // Manual renewal: the response is the resulting status, so the operator
        // reads errors and a renewed license in the same place.
        group.MapPost("/renew", async (OnlineLicensing online, LicenseService service,
                CancellationToken ct) =>
        {
            await online.RenewAsync(force: true, ct);
            return service.Status();
        })
        .RequirePermission("license.manage");
    }
}
