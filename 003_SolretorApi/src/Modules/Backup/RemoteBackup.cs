using System.Data.Common;
using Dapper;
using Solretor.Api.Hosting;
using Solretor.Api.Modules.Licensing;
using Microsoft.Extensions.Options;
using Npgsql;

namespace Solretor.Api.Modules.Backup;

/// <summary>Copies the backup files this server has written to its backup directory to the configured S3 bucket, under this
/// installation's folder. Only one pass runs at a time; the others wait their turn. Remote copies that the retention no longer keeps
/// are removed after the upload, and the outcome is recorded on backup_run.</summary>
public sealed class RemoteBackup(NpgsqlDataSource dataSource, ServerPaths paths, InstallationIdentity identity,
    IHttpClientFactory clients, TimeProvider time, IOptions<SolretorOptions> options, ILogger<RemoteBackup> log)
{
    /// <summary>The named client the copy uses, so its handler lifetime is managed by the factory (Microsoft.Extensions.Http).</summary>
    public const string HttpClientName = "backup-remote";

    private RemoteBackupOptions Settings => options.Value.Backup.Remote;
    private readonly SemaphoreSlim gate = new(1, 1);

    public DateTimeOffset? LastAttemptAt { get; private set; }
    public int? Pending { get; private set; }
    public string? LastError { get; private set; }

    public string Prefix => Root(Settings) + identity.Id + "/";

    /// <summary>The configured prefix without leading or trailing slashes, followed by one slash; empty when no prefix is set.</summary>
    public static string Root(RemoteBackupOptions settings)
    {
        // With a prefix of "/a/b/", this gives "a/b/"; with only slashes, it gives "", so keys
        // never start with a slash.
        string trimmed = settings.Prefix.Trim('/');
        return trimmed.Length > 0 ? trimmed + "/" : "";
    }

    public static string Destination(RemoteBackupOptions settings) =>
        $"{settings.Endpoint.TrimEnd('/')}/{settings.Bucket}/{Root(settings)}";

    /// <summary>An S3 client on the named <see cref="HttpClientName"/> client.</summary>
    public S3Storage Storage() => new(clients.CreateClient(HttpClientName), Settings, time);

    /// <summary>Uploads the files that are missing remotely or differ in size and returns how many were sent in this pass. Files
    /// already uploaded are found with ListAsync, not recorded.</summary>
    public async Task<int> SyncAsync(CancellationToken ct)
    {
        if (!Settings.Configured || !Directory.Exists(paths.BackupDirectory)) return 0;

        // Passes queue on the gate rather than overlapping, so two passes never upload or delete
        // the same keys at once.
        await gate.WaitAsync(ct);
        try
        {
            LastAttemptAt = time.GetUtcNow();
            var storage = Storage();
            var sent = new List<string>(); // the ones the database should learn about even if a later step fails (MarkAsync)

            try
            {
                IReadOnlyList<RemoteObject> objects = await storage.ListAsync(Prefix, ct);
                // Keys are stored relative to Prefix, so a listed key shorter than the prefix
                // would throw here; ListAsync is asked for this prefix only. Ordinal keys match
                // file names byte for byte.
                var remote = objects.ToDictionary(o => o.Key[Prefix.Length..], o => o.Size, StringComparer.Ordinal);
                var local = BackupService.Files(paths.BackupDirectory).ToList();
                // Retention sees local and remote names together, so a file kept on one side but
                // not the other is judged by the same full set of dates.
                var expired = Expired(remote.Keys.Concat(local.Select(f => f.Name)).Distinct(StringComparer.Ordinal))
                    .ToHashSet(StringComparer.Ordinal);
                // Newest first, so when a pass stops early the most recent backups are the ones
                // already copied. A file counts as uploaded only when the remote size equals the
                // local length.
                var pending = local.AsEnumerable().Reverse()
                    .Where(f => !expired.Contains(f.Name) && !(remote.TryGetValue(f.Name, out long done) && done == f.Length))
                    .ToList();

                Pending = pending.Count;
                foreach (FileInfo file in pending)
                {
                    await storage.PutAsync(Prefix + file.Name, file.FullName, ct);
                    // Recording the upload in the map lets the mark and the delete below see the
                    // file as present remotely.
                    remote[file.Name] = file.Length;
                    sent.Add(file.Name);
                    // Pending counts down as each file lands, so StatusAsync shows progress during
                    // a long pass.
                    Pending = Pending is { } n ? n - 1 : null;
                }

                // The upload and the removal share one Expired() view.
                await MarkAsync(remote.Keys.ToArray(), error: null, ct);
                // Deletes run after MarkAsync, so a failed delete still leaves the uploads
                // recorded. Only names that exist remotely are deleted.
                foreach (string name in expired.Where(remote.ContainsKey)) await storage.DeleteAsync(Prefix + name, ct);
                LastError = null;
            }
            catch (RemoteStorageException ex)
            {
                // A later success clears this, so LastError describes only the most recent pass.
                LastError = ex.Message;
                // Nothing retries within this pass: the next pass learns which files are already uploaded from the listing.
                await MarkAsync(sent.ToArray(), ex.Message, ct);
                log.LogWarning("Off-site backup copy stopped after {Sent} file(s): {Reason}", sent.Count, ex.Message);
            }

            if (sent.Count > 0)
                log.LogInformation("Off-site backup copy: {Sent} file(s) sent to {Destination}", sent.Count, Destination(Settings));
            return sent.Count;
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>Marks the uploaded files on backup_run and, on failure, records the error on the runs still not uploaded.</summary>
    private async Task MarkAsync(string[] uploaded, string? error, CancellationToken ct)
    {
        // The "remote_uploaded_at is null" condition keeps the first upload time when a file is
        // sent again, for example after its size changed.
        await using NpgsqlConnection connection = await dataSource.OpenConnectionAsync(ct);
        await connection.ExecuteAsync(
            "update backup_run set remote_uploaded_at = @now, remote_error = null where file_name = any(@uploaded) and remote_uploaded_at is null",
            new { uploaded, now = time.GetUtcNow() });
        // The error goes only onto named runs that are still not uploaded, and is cut to 1000
        // characters.
        if (error != null)
            await connection.ExecuteAsync(
                "update backup_run set remote_error = @error\nwhere file_name is not null and remote_uploaded_at is null and not (file_name = any(@uploaded))",
                new { uploaded, error = error.Length > 1000 ? error[..1000] : error });
    }

    /// <summary>The names the retention would remove; names this server never writes are left out.</summary>
    private IEnumerable<string> Expired(IEnumerable<string> names) =>
        Retention.Expired(names.Select(n => (n, BackupFiles.TakenAt(n))).Where(n => n.Item2 is not null).Select(n => (n.Item1, n.Item2!.Value)).ToList(),
            Settings.KeepDaily, Settings.KeepWeekly);

    /// <summary>The state of the off-site copy: where it goes, when a file last reached it, and this process's last attempt.</summary>
    public async Task<Solretor.Contracts.RemoteBackupStatus> StatusAsync(CancellationToken ct)
    {
        // All six fields are null when no remote store is configured, which tells the caller that
        // the off-site copy is off.
        if (!Settings.Configured) return new(false, null, null, null, null, null);

        await using NpgsqlConnection connection = await dataSource.OpenConnectionAsync(ct);
        DateTime? last = await connection.ExecuteScalarAsync<DateTime?>(
            new CommandDefinition("select max(remote_uploaded_at) from backup_run", cancellationToken: ct));
        // The destination is built the same way as Prefix, but with the endpoint and bucket in
        // front.
        return new(true, Destination(Settings) + identity.Id + "/",
            last is null ? null : new DateTimeOffset(DateTime.SpecifyKind(last.Value, DateTimeKind.Utc)),
            LastAttemptAt, Pending, LastError);
    }
}

/// <summary>The time a backup file was taken, read from the stamp in its name.</summary>
public static class BackupFiles
{
    /// <summary>Null for a name this server never writes.</summary>
    public static DateTime? TakenAt(string name) =>
        name.Length >= 24 && name.StartsWith("solretor-", StringComparison.Ordinal)
        && DateTime.TryParseExact(name.AsSpan(9, 15), "yyyyMMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out var taken)
            ? taken : null;
}

/// <summary>Runs the copy on a clock while backups and the off-site copy are switched on, with a first pass when the program starts.</summary>
public sealed class RemoteBackupWorker(RemoteBackup remote, IOptions<SolretorOptions> options, ILogger<RemoteBackupWorker> log) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        RemoteBackupOptions settings = options.Value.Backup.Remote;
        // Nothing is scheduled unless both backups and the remote copy are switched on. Changing
        // either setting later does not start the loop.
        if (!settings.Configured || !options.Value.Backup.Enabled) return;

        // The interval is at least one minute, so zero or a negative value cannot spin the loop.
        // The do/while runs a first pass before the first tick.
        using var timer = new PeriodicTimer(TimeSpan.FromMinutes(Math.Max(1, settings.IntervalMinutes)));
        do
        {
            try { await remote.SyncAsync(stoppingToken); }
            // A failed pass must not end this loop for the rest of the process.
            catch (Exception ex) when (ex is not OperationCanceledException) { log.LogWarning(ex, "Off-site backup copy failed; will try again"); }
        } while (await timer.WaitForNextTickAsync(stoppingToken));
    }
}

/// <summary>A failure talking to the remote store.</summary>
public sealed class RemoteStorageException(string message) : Exception(message);
