using Solretor.Api.Shared;
using Solretor.Contracts;

namespace Solretor.Api.Modules.Fiscal;

/// <summary>
/// The unit's fiscal profile, its A1 certificate and its NFC-e documents, as the desktop's fiscal
/// screen calls them. Every route needs fiscal.manage.
/// </summary>
public static class FiscalEndpoints
{
    public static void MapFiscal(this RouteGroupBuilder api)
    {
        var group = api.MapGroup("/fiscal").WithTags("Fiscal");

        // A unit without a profile or certificate answers null; the desktop reads that as "not set up".
        group.MapGet("/profile", (FiscalService service, CancellationToken ct) => service.GetProfileAsync(ct))
            .RequirePermission(Permissions.FiscalManage);
        group.MapPut("/profile", (FiscalProfileRequest request, FiscalService service, CancellationToken ct) =>
                service.SaveProfileAsync(request, ct))
            .Validate<FiscalProfileRequest>()
            .RequirePermission(Permissions.FiscalManage);

        group.MapGet("/certificate", (FiscalCertificateVault vault, CancellationToken ct) => vault.GetAsync(ct))
            .RequirePermission(Permissions.FiscalManage);
        group.MapPut("/certificate", (UploadFiscalCertificateRequest request, FiscalCertificateVault vault, CancellationToken ct) =>
                vault.SaveAsync(request, ct))
            .Validate<UploadFiscalCertificateRequest>()
            .RequirePermission(Permissions.FiscalManage);
        group.MapDelete("/certificate", async (FiscalCertificateVault vault, CancellationToken ct) =>
        {
            await vault.RemoveAsync(ct);
            return TypedResults.NoContent();
        }).RequirePermission(Permissions.FiscalManage);

        // Status and limit are optional query values; the service ignores an unknown status.
        group.MapGet("/documents", (string? status, int? limit, FiscalService service, CancellationToken ct) =>
                service.ListAsync(status, limit, ct))
            .RequirePermission(Permissions.FiscalManage);
        group.MapPost("/documents/{id:guid}/issue", (Guid id, FiscalService service, CancellationToken ct) =>
                service.IssueAsync(id, ct))
            .RequirePermission(Permissions.FiscalManage);
    }
}
