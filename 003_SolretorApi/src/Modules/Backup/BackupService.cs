/*
 * Makes encrypted backups of the database and reports on them. RunAsync lets only one run through
 * at a time. Each run records a backup_run row, writes a plain zip, encrypts it, decrypts and
 * re-verifies that copy, and only then moves the encrypted file to its final name. It can also
 * copy the file to a second directory and prune old files, and it writes the outcome back to the
 * same row. StatusAsync merges recent run rows, the files on disk, remote status and the last
 * verification. Request queues reasons on a small bounded channel.
 */
using System.Threading.Channels;
using Dapper;
using Microsoft.Extensions.Options;
using Solretor.Api.Hosting;
using Solretor.Api.Modules.Licensing;
using Solretor.Api.Shared;
using Solretor.Contracts;
using Npgsql;

namespace Solretor.Api.Modules.Backup;

// Pega uma cópia cifrada e validada da Mesa e mantém um retorno confiável.
public sealed class BackupService(NpgsqlDataSource dataSource, InstallationKeys keys, RemoteBackup remote,
    BackupVerifier verifier, ServerPaths paths, TimeProvider time, IOptions<SolretorOptions> options,
    ILogger<BackupService> log)
{
    /// <summary>
    /// Dapper target for the column aliases in StatusAsync.
    /// </summary>
    private sealed class RunRow
    {
        public Guid Id { get; set; }
        public string Reason { get; set; } = "";
        public DateTime StartedAt { get; set; }
        public DateTime? FinishedAt { get; set; }
        public string? FileName { get; set; }
        public long? SizeBytes { get; set; }
        public long? RowCount { get; set; }
        public string? CopiedTo { get; set; }
        public string? Error { get; set; }
    }

    private const string FilePrefix = "solretor-";

    /// <summary>
    /// A single permit, so a second RunAsync waits until the running backup has finished.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);

    public async Task<BackupRunResponse> RunAsync(string reason, CancellationToken ct)
    {
        await gate.WaitAsync(ct);
        try { return await RunLockedAsync(reason, ct); }
        finally { gate.Release(); }
    }

    private async Task<BackupRunResponse> RunLockedAsync(string reason, CancellationToken ct)
    {
        var settings = options.Value.Backup;
        var started = time.GetUtcNow();
        var id = Guid.CreateVersion7();
        Directory.CreateDirectory(paths.BackupDirectory);
        // The name carries the UTC second and the reason, e.g.
        // "solretor-20250102-030405-manual.mbk". Two runs in the same second with the same reason
        // overwrite each other.
        var fileName = $"{FilePrefix}{started.UtcDateTime:yyyyMMdd-HHmmss}-{reason}.mbk";
        var path = Path.Combine(paths.BackupDirectory, fileName);
        // Three working files: the encrypted output, the plaintext zip and the decrypted check
        // copy. The final name appears only through the move once verification passes.
        var temporary = path + ".parcial";
        var plainZip = path + ".zip.parcial";
        var check = path + ".conferencia.parcial";

        // The row is inserted before any work, so a run that never finishes leaves a row with a
        // null finished_at.
        await using (var connection = await dataSource.OpenConnectionAsync(ct))
        {
            await connection.ExecuteAsync(
                "insert into backup_run (id, reason, started_at) values (@id, @reason, @started)",
                new { id, reason, started });
        }

        string? error = null;
        string? copiedTo = null;
        BackupManifest? manifest = null;
        try
        {
            manifest = await BackupArchive.WriteAsync(
                dataSource, plainZip, reason, LicenseService.ServerVersion, started, ct);
            await BackupCrypto.EncryptAsync(plainZip, temporary, keys.BackupKey, keys.KeyId, keys.RecoveryWrap, ct);
            // Round trip: the new file must decrypt with the installation key and its manifest and
            // objects must verify before it can replace a file of the same name.
            await BackupCrypto.DecryptAsync(temporary, check, _ => keys.BackupKey, ct);
            await BackupArchive.ReadManifestAsync(check, verifyObjects: true, ct);
            File.Move(temporary, path, overwrite: true);

            if (!string.IsNullOrWhiteSpace(settings.CopyTo))
            {
                // Only IO and permission errors are caught here. The local backup is kept, but the
                // run is recorded with an error, so it is not counted as the last success.
                try
                {
                    Directory.CreateDirectory(settings.CopyTo);
                    File.Copy(path, Path.Combine(settings.CopyTo, fileName), overwrite: true);
                    Prune(settings.CopyTo);
                    copiedTo = settings.CopyTo;
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                    error = $"Backup local feito, mas a cópia para {settings.CopyTo} falhou: {e.Message}";
                }
            }
            // Local pruning happens only after a successful run, so a failed run never deletes
            // older backups.
            Prune(paths.BackupDirectory);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            error = e.Message;
            File.Delete(temporary);
            log.LogError(e, "Backup ({Reason}) failed", reason);
        }
        finally
        {
            File.Delete(plainZip);
            File.Delete(check);
        }

        var finished = time.GetUtcNow();
        // The size is read from whatever file now exists at the final path, and file_name is
        // stored only when a size was found.
        var size = File.Exists(path) ? new FileInfo(path).Length : (long?)null;
        // Registrar o resultado não pode ser cancelado.
        await using var record = await dataSource.OpenConnectionAsync(CancellationToken.None);
        // table_count comes from manifest.Tables.Count, and the stored error is cut to its first
        // 1000 characters.
        await record.ExecuteAsync(
            """
            update backup_run set finished_at = @finished, file_name = @file, size_bytes = @size, table_count = @tables,
                   row_count = @rows, copied_to = @copiedTo, error = @error
            where id = @id
            """,
            new
            {
                id,
                finished,
                file = size is null ? null : fileName,
                size,
                tables = manifest?.Tables.Count,
                rows = manifest?.TotalRows,
                copiedTo,
                error = error?.Length > 1000 ? error[..1000] : error
            });

        // A null error means the try block completed, so manifest was assigned and the
        // null-forgiving operator holds.
        if (error is null)
            log.LogInformation("Backup ({Reason}) {File}: {Rows} rows, {Size} bytes",
                reason, fileName, manifest!.TotalRows, size);
        return new(id, reason, started, finished, size is null ? null : fileName, size, manifest?.TotalRows, copiedTo, error);
    }

    public async Task<BackupStatusResponse> StatusAsync(CancellationToken ct)
    {
        await using var connection = await dataSource.OpenConnectionAsync(ct);
        var runs = (await connection.QueryAsync<RunRow>(new CommandDefinition("""
            select id as Id, reason as Reason, started_at as StartedAt, finished_at as FinishedAt, file_name as FileName,
                   size_bytes as SizeBytes, row_count as RowCount, copied_to as CopiedTo, error as Error
            from backup_run order by started_at desc limit 20
            """, cancellationToken: ct)))
            .Select(r => new BackupRunResponse(r.Id, r.Reason, Utc(r.StartedAt),
                r.FinishedAt is null ? null : Utc(r.FinishedAt.Value),
                r.FileName, r.SizeBytes, r.RowCount, r.CopiedTo, r.Error))
            .ToList();
        // Runs whose copy to CopyTo failed carry an error and do not count here even though a
        // local file was written.
        var lastSuccess = await connection.ExecuteScalarAsync<DateTime?>(
            "select max(finished_at) from backup_run where error is null and file_name is not null");
        var files = Directory.Exists(paths.BackupDirectory)
            ? Files(paths.BackupDirectory)
                .Select(f => new BackupFileResponse(f.Name, f.Length, new DateTimeOffset(f.LastWriteTimeUtc, TimeSpan.Zero)))
                .ToList()
            : [];
        var settings = options.Value.Backup;
        var remoteStatus = await remote.StatusAsync(ct);
        var check = await verifier.LastAsync(ct);
        return new BackupStatusResponse(settings.Enabled, lastSuccess is null ? null : Utc(lastSuccess.Value),
            paths.BackupDirectory, settings.CopyTo, files, runs, remoteStatus, check);
    }

    /// <summary>
    /// Timestamps read back from the database are marked as UTC, so the resulting offset is zero.
    /// </summary>
    private static DateTimeOffset Utc(DateTime value)
        => new(DateTime.SpecifyKind(value, DateTimeKind.Utc));

    /// <summary>
    /// Every file name and write time under the prefix is passed to Retention.Expired with the
    /// daily and weekly keep counts, and each path it returns is deleted.
    /// </summary>
    internal void Prune(string directory)
    {
        var settings = options.Value.Backup;
        var files = Files(directory).ToList();
        foreach (var expired in Retention.Expired(
            [.. files.Select(f => (f.FullName, f.LastWriteTimeUtc))], settings.KeepDaily, settings.KeepWeekly))
            File.Delete(expired);
    }

    /// <summary>
    /// Files still being written end in ".parcial", so this pattern excludes them. The list is
    /// ordered newest first.
    /// </summary>
    internal static IEnumerable<FileInfo> Files(string directory)
        => new DirectoryInfo(directory).EnumerateFiles($"{FilePrefix}*.mbk")
            .OrderByDescending(f => f.LastWriteTimeUtc);

    /// <summary>
    /// When eight reasons are already waiting, DropOldest discards the oldest to make room for the
    /// new one.
    /// </summary>
    public void Request(string reason) => Requests.Writer.TryWrite(reason);

    internal Channel<string> Requests { get; } = Channel.CreateBounded<string>(
        new BoundedChannelOptions(8) { FullMode = BoundedChannelFullMode.DropOldest });
}
