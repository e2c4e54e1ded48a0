/*
 * Exposes backup operations as HTTP routes under "/backups", and every route is wrapped by
 * EndpointConventions.RequirePermission with the same "system.diagnostics" permission. Each
 * handler passes its work to an injected BackupService, BackupVerifier or RemoteBackup and returns
 * that result.
 */
using Solretor.Api.Shared;
using Solretor.Contracts;
using Solretor.ServiceDefaults;

namespace Solretor.Api.Modules.Backup;

// Operador: gerir os backups da instalação.
public static class BackupEndpoints
{
    public static void MapBackups(this RouteGroupBuilder api)
    {
        var grupo = api.MapGroup("/backups").WithTags("Backup");

        EndpointConventions.RequirePermission(grupo.MapGet("/",
            async (BackupService service, CancellationToken ct)
                => await service.StatusAsync(ct)), "system.diagnostics");

        // Backup agora — o mesmo caminho do agendado.
        EndpointConventions.RequirePermission(grupo.MapPost("/",
            async (BackupService service, CancellationToken ct)
                => await service.RunAsync("manual", ct)), "system.diagnostics");

        EndpointConventions.RequirePermission(grupo.MapPost("/checks",
            async (BackupVerifier verifier, CancellationToken ct) =>
            {
                // A null result from VerifyLatestAsync means no backup exists to test, so it
                // becomes a NotFoundException instead of an empty 200 body.
                var check = await verifier.VerifyLatestAsync(ct)
                    ?? throw new NotFoundException("Não há backup desta instalação para testar.");
                return Results.Ok(check);
            }).Produces<BackupCheckResponse>(), "system.diagnostics");

        EndpointConventions.RequirePermission(grupo.MapPost("/remote-sync",
            async (RemoteBackup remote, CancellationToken ct) =>
            {
                // The sync runs before the status is read, so the response reflects this sync's
                // outcome.
                await remote.SyncAsync(ct);
                return await remote.StatusAsync(ct);
            }), "system.diagnostics");
    }
}
