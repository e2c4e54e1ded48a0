/*
 * Builds the server's diagnostics report from one database query plus the in-process state of the
 * licence, clock, backups, security, realtime hub, outbox relay and internet probe, and serves it
 * as JSON or zipped with the log files. Both routes go through ReportAsync, so the screen and the
 * support bundle always hold the same figures. A database that cannot be reached does not fail the
 * report: its figures fall back to defaults and the driver's message is carried instead. The
 * bundle is audited, and the audit row is saved only after the archive has been built.
 */
using System.IO.Compression;
using System.Text.Json;
using Dapper;
using Microsoft.Extensions.Options;
using Npgsql;
using Solretor.Api.Hosting;
using Solretor.Api.Infrastructure;
using Solretor.Api.Modules.Backup;
using Solretor.Api.Modules.Licensing;
using Solretor.Api.Modules.Printing;
using Solretor.Api.Modules.Realtime;
using Solretor.Api.Modules.Security;
using Solretor.Api.Modules.Tenancy;
using Solretor.Api.Shared;
using Solretor.Contracts;
using Solretor.ServiceDefaults;

namespace Solretor.Api.Modules.Platform;

/// <summary>
/// The report of the diagnostics screen and the support bundle: the figures the server already
/// keeps (database, outbox relay, print queue, licence and clock mark, backups, keys, internet
/// probe), read together. The bundle is the same report zipped with the log files, and is audited.
/// </summary>
public static class DiagnosticsEndpoints
{
    public static void MapDiagnostics(this RouteGroupBuilder api)
    {
        var group = api.MapGroup("/diagnostics").WithTags("Platform");

        // Both routes need the same diagnostics permission; the report itself needs nothing else.
        group.MapGet("/", (HttpContext http, CancellationToken ct) => ReportAsync(http.RequestServices, ct))
            .RequirePermission(Permissions.SystemDiagnostics);

        group.MapGet("/support-bundle", async (HttpContext http, ServerPaths paths, AuditWriter audit, MesaDbContext db,
            TimeProvider time, CancellationToken ct) =>
        {
            var report = await ReportAsync(http.RequestServices, ct);
            // The zip is written to memory. leaveOpen keeps the buffer usable after the archive is
            // disposed, and disposal is what writes the zip's central directory, so ToArray must
            // come after the using block.
            var buffer = new MemoryStream();
            using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, leaveOpen: true))
            {
                await using (var entry = zip.CreateEntry("diagnostico.json").Open())
                    await JsonSerializer.SerializeAsync(entry, report, MesaJson.Options, ct);
                // Log files may still be open for writing; they are read as they stand.
                foreach (var log in Directory.EnumerateFiles(paths.LogDirectory))
                {
                    // ReadWrite and Delete sharing lets a log that the logger still holds open, or
                    // is rotating, be copied as it stands instead of failing the whole bundle.
                    await using var source = new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                    await using var entry = zip.CreateEntry("logs/" + Path.GetFileName(log)).Open();
                    await source.CopyToAsync(entry, ct);
                }
            }

            // Recorded only once every file has been copied; a failure while reading the logs
            // leaves no audit entry, because SaveChangesAsync is never reached.
            audit.Record(AuditActions.SupportBundle, "SupportBundle", reason: "Pacote de suporte gerado");
            await db.SaveChangesAsync(ct);
            // The file name carries the UTC time to the minute, so two bundles made in the same
            // minute get the same name.
            return Results.File(buffer.ToArray(), "application/zip", $"solretor-suporte-{time.GetUtcNow():yyyyMMdd-HHmm}.zip");
        }).RequirePermission(Permissions.SystemDiagnostics);
    }

    /// <summary>
    /// Services come from the request's own provider, so the singletons read here are the very
    /// instances the workers update.
    /// </summary>
    private static async Task<DiagnosticsResponse> ReportAsync(IServiceProvider services, CancellationToken ct)
    {
        var license = services.GetRequiredService<LicenseService>();
        var identity = services.GetRequiredService<InstallationIdentity>();
        var paths = services.GetRequiredService<ServerPaths>();
        var probe = services.GetRequiredService<InternetProbe>();
        var now = services.GetRequiredService<TimeProvider>().GetUtcNow();
        var snapshot = license.Current;

        Figures figures;
        string? error = null;
        try
        {
            // One connection and one round trip for every database figure. OldestPendingSeconds
            // and OldestPrintAt are null when nothing is pending, because min over no rows is
            // null. AgentsOffline also counts agents that were never seen.
            await using var connection = await services.GetRequiredService<NpgsqlDataSource>().OpenConnectionAsync(ct);
            // Agents count as online within the minute PrintAgents uses; terminals by their live sessions.
            figures = await connection.QuerySingleAsync<Figures>(new CommandDefinition("""
                select current_setting('server_version') as ServerVersion,
                       (select max(version::int) from flyway_schema_history where success and version is not null)::text as SchemaVersion,
                       (select count(*) from flyway_schema_history where success)::int as AppliedMigrations,
                       pg_database_size(current_database()) as SizeBytes,
                       (select count(*) from outbox_event where published_at is null) as OutboxPending,
                       (select extract(epoch from @now - min(created_at)) from outbox_event where published_at is null)::float8 as OldestPendingSeconds,
                       (select count(*) from print_job where status = @pending) as PrintPending,
                       (select count(*) from print_job where status = @failed) as PrintFailed,
                       (select min(created_at) from print_job where status = @pending) as OldestPrintAt,
                       (select count(*) from print_agent where revoked_at is null and last_seen_at > @now - interval '1 minute')::int as AgentsOnline,
                       (select count(*) from print_agent where revoked_at is null and (last_seen_at is null or last_seen_at <= @now - interval '1 minute'))::int as AgentsOffline,
                       (select count(distinct terminal_id) from staff_session where revoked_at is null and expires_at > @now)::int as ActiveTerminals
                """, new { now, pending = PrintJobStatus.Pending.ToWire(), failed = PrintJobStatus.Failed.ToWire() }, cancellationToken: ct));
        }
        catch (NpgsqlException exception)
        {
            (figures, error) = (new Figures(), exception.Message);
        }

        // When the query failed, error is set and figures holds only defaults, so the
        // null-forgiving version strings are null and ok is false. The backup status is skipped in
        // that case and reported as null.
        return new DiagnosticsResponse(
            PlatformEndpoints.Info(identity, license, services.GetRequiredService<SetupGate>(),
                services.GetRequiredService<IOptions<SolretorOptions>>().Value, now),
            new DatabaseDiagnostics(error is null, figures.ServerVersion!, figures.SchemaVersion!, figures.AppliedMigrations, figures.SizeBytes, error!),
            new RealtimeDiagnostics(services.GetRequiredService<RealtimeHub>().SubscriberCount, figures.OutboxPending,
                figures.OldestPendingSeconds, services.GetServices<IHostedService>().OfType<OutboxRelay>().FirstOrDefault()?.LastRelayAt),
            new PrintingDiagnostics(figures.PrintPending, figures.PrintFailed,
                figures.OldestPrintAt is { } oldest ? new DateTimeOffset(DateTime.SpecifyKind(oldest, DateTimeKind.Utc)) : null,
                figures.AgentsOnline, figures.AgentsOffline),
            license.Status(),
            new ClockDiagnostics(now, snapshot.HighWaterMark, snapshot.ClockRollbackDetected),
            new StorageDiagnostics(paths.DataDirectory, FreeBytes(paths.DataDirectory), paths.LogDirectory),
            (long)(now - identity.StartedAt).TotalSeconds,
            probe.Status,
            probe.CheckedAt,
            figures.ActiveTerminals,
            error is null ? await services.GetRequiredService<BackupService>().StatusAsync(ct) : null,
            services.GetRequiredService<SecurityService>().Status());
    }

    /// <summary>
    /// Free space of the drive holding the directory, or null when it cannot be read for any of the
    /// three listed reasons.
    /// </summary>
    private static long? FreeBytes(string directory)
    {
        try { return new DriveInfo(directory).AvailableFreeSpace; }
        catch (Exception exception) when (exception is IOException or ArgumentException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>Columns are aliased to these names for Dapper.</summary>
    private sealed class Figures
    {
        public string? ServerVersion { get; set; }
        public string? SchemaVersion { get; set; }
        public int AppliedMigrations { get; set; }
        /// <summary>
        /// pg_database_size can return null, so the size stays nullable.
        /// </summary>
        public long? SizeBytes { get; set; }
        public long OutboxPending { get; set; }
        public double? OldestPendingSeconds { get; set; }
        public long PrintPending { get; set; }
        public long PrintFailed { get; set; }
        /// <summary>
        /// Read as a plain DateTime and given its UTC kind in ReportAsync.
        /// </summary>
        public DateTime? OldestPrintAt { get; set; }
        public int AgentsOnline { get; set; }
        public int AgentsOffline { get; set; }
        public int ActiveTerminals { get; set; }
    }
}
