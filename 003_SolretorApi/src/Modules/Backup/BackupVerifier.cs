using System.Data.Common;
using Dapper;
using Solretor.Api.Hosting;
using Solretor.Api.Shared;
using Solretor.Contracts;
using Npgsql;

namespace Solretor.Api.Modules.Backup;

// Proves a backup file restores: decrypt into a scratch database,
// run the same validation restore uses, then compare per-table row
// counts against the manifest. A backup that was never verified is
// a hope, so the result is recorded.
public sealed class BackupVerifier(
    NpgsqlDataSource dataSource, IConfiguration configuration,
    InstallationKeys keys, FieldCipher cipher,
    ServerPaths paths, TimeProvider time, ILogger<BackupVerifier> log)
{
    /// <summary>
    /// One verification at a time: two at once would create scratch databases and temporary zips
    /// side by side.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);

    public async Task<BackupCheckResponse?> VerifyLatestAsync(CancellationToken ct)
    {
        await gate.WaitAsync(ct);
        try
        {
            var file = await LatestOwnAsync(ct);
            return file is null ? null : await VerifyAsync(file, ct);
        }
        finally { gate.Release(); }
    }

    // The newest backup encrypted with THIS installation's key.
    // A verifier that flags foreign keys would cry "corrupt" over
    // any directory looked into by a second instance sharing it, so
    // those are skipped entirely — their own instance watches them.
    private async Task<FileInfo?> LatestOwnAsync(CancellationToken ct)
    {
        if (!Directory.Exists(paths.BackupDirectory)) return null;

        // Relies on Files yielding newest first; the first own-key match is the one returned.
        foreach (var file in BackupService.Files(paths.BackupDirectory))
        {
            try
            {
                var header = await BackupCrypto.ReadHeaderAsync(file.FullName, ct);
                if (header.KeyId == keys.KeyId) return file;
            }
            // A header that does not even parse is damage, and the
            // newest file is the one any restore would reach first.
            catch (BackupFormatException) { return file; }
        }

        return null;
    }

    private async Task<BackupCheckResponse> VerifyAsync(FileInfo file, CancellationToken ct)
    {
        var started = time.GetUtcNow();
        var clock = System.Diagnostics.Stopwatch.StartNew();
        var connectionString = configuration.GetConnectionString("Mesa")
            ?? throw new InvalidOperationException("ConnectionStrings:Mesa não configurada.");
        var source = new NpgsqlConnectionStringBuilder(connectionString);
        // Second-resolution timestamp names the scratch database and plain zip; the gate keeps two
        // runs from colliding within a second.
        var scratch = $"{source.Database}_verificacao_{started.UtcDateTime:yyyyMMddHHmmss}";
        // Create and drop go through the maintenance database with pooling off, since a database
        // cannot be dropped while a pooled connection to it is open.
        var admin = new NpgsqlConnectionStringBuilder(connectionString) { Database = "postgres", Pooling = false }.ConnectionString;
        var plainZip = Path.Combine(paths.BackupDirectory, $".verificacao-{started.UtcDateTime:yyyyMMddHHmmss}.zip");

        long? rows = null;
        string? error = null;
        var created = false;

        try
        {
            await BackupCrypto.DecryptAsync(file.FullName, plainZip,
                header => header.KeyId == keys.KeyId ? keys.BackupKey : null, ct);

            // Postgres offers no way to clone a database's catalog and data together. Create a bare
            // database and run the same SQL restore would.
            await using (var admin_connection = new NpgsqlConnection(admin))
            {
                await admin_connection.OpenAsync(ct);
                await admin_connection.ExecuteAsync($"create database {Identifier(scratch)}");
                // Set only once the create succeeded, so cleanup never drops a database this run
                // did not make.
                created = true;
            }

            // Unpooled so no idle connection keeps the scratch database busy when it is dropped.
            var target = NpgsqlDataSource.Create(new NpgsqlConnectionStringBuilder(connectionString) { Database = scratch, Pooling = false }.ConnectionString);
            try
            {
            var manifest = await BackupArchive.RestoreAsync(plainZip, target, log, ct, needsRawKey: false);

            await using var connection = await target.OpenConnectionAsync(ct);
            foreach (var table in manifest.Tables)
            {
                var actual = await connection.ExecuteScalarAsync<long>($"select count(*) from {Identifier(table.Name)}");
                if (actual != table.Rows)
                    throw new BackupFormatException($"A tabela {table.Name} voltou com {actual} linhas; o backup diz {table.Rows}.");
            }

            // Every encrypted value must still open with this
            // installation's key.
            await CheckEncryptedAsync(connection, manifest, ct);
            rows = manifest.TotalRows;
            }
            finally { await target.DisposeAsync(); }
        }
        // Proving the file restores is the whole contract; any failure
        // mid-verify must still record a row rather than escape to the
        // background worker.
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // 42501 is insufficient privilege; reported in plain words since lacking CREATEDB is
            // the usual cause here.
            error = ex is PostgresException pg && pg.SqlState == "42501"
                ? "O usuário do banco não pode criar o banco temporário do teste de restauração (precisa de CREATEDB)."
                : ex.Message;
            log.LogError(ex, "Restore test of {File} failed", file.Name);
        }
        finally
        {
            // Removes the decrypted copy whether or not verification passed; File.Delete is a
            // no-op when decryption never wrote it.
            File.Delete(plainZip);
            // Left behind, this is a whole extra copy of the database.
            if (created)
            {
                try
                {
                    await using var c = new NpgsqlConnection(admin);
                    // Not the caller's token: cleanup must still run when verification was
                    // cancelled.
                    await c.OpenAsync(CancellationToken.None);
                    await c.ExecuteAsync($"drop database if exists {Identifier(scratch)} with (force)");
                }
                catch (NpgsqlException ex) { log.LogWarning(ex, "Scratch database {Database} left behind", scratch); }
            }
        }

        // Error text is cut to 1000 characters before it is stored.
        var result = new BackupCheckResponse(started, file.Name, error is null, rows, (int)clock.Elapsed.TotalSeconds,
            error?.Length > 1000 ? error[..1000] : error);

        // Recorded even on shutdown, so a finished check is not lost.
        await using (var connection = await dataSource.OpenConnectionAsync(CancellationToken.None))
            await connection.ExecuteAsync("""
                insert into backup_check (id, checked_at, file_name, succeeded, row_count, seconds, error)
                values (@id, @CheckedAt, @FileName, @Succeeded, @RowCount, @Seconds, @Error)
                """, new { id = Guid.CreateVersion7(), result.CheckedAt, result.FileName, result.Succeeded, result.RowCount, result.Seconds, result.Error });

        if (error is null) log.LogInformation("Restore test of {File}: {Rows} rows in {Seconds} s", file.Name, rows, result.Seconds);
        return result;
    }

    /// <summary>
    /// Double-quotes a name and doubles embedded quotes, so table and database names cannot break
    /// out of the SQL.
    /// </summary>
    private static string Identifier(string name) => "\"" + name.Replace("\"", "\"\"") + "\"";

    // The row counts prove the bytes restored. They do not prove that
    // encrypted values still open with this installation's key, so every
    // encrypted column present in the restored database is tried.
    private async Task CheckEncryptedAsync(NpgsqlConnection connection, BackupManifest manifest, CancellationToken ct)
    {
        var tables = manifest.Tables.Select(table => table.Name).ToHashSet(StringComparer.Ordinal);
        // Only tables the manifest restored are checked.
        foreach (var (table, column, name) in EncryptedColumns.All.Where(c => tables.Contains(c.Table)))
        {
            var exists = await connection.ExecuteScalarAsync<bool>(
                "select exists (select 1 from information_schema.columns where table_schema = current_schema() and table_name = @table and column_name = @column)",
                new { table, column });
            if (!exists) continue;   // a database from before this column — nothing to prove

            // Only values with the enc1: prefix are tried; other values are left alone.
            foreach (var value in await connection.QueryAsync<string>(new CommandDefinition($"select \"{column}\" from \"{table}\" where \"{column}\" like 'enc1:%'", cancellationToken: ct)))
                try { cipher.Decrypt(value, EncryptedColumns.Aad(table, column)); }
                catch (System.Security.Cryptography.CryptographicException) { throw new BackupFormatException($"Um valor cifrado de {table}.{column} não abre com a chave desta instalação."); }
        }
    }

    public async Task<BackupCheckResponse?> LastAsync(CancellationToken ct)
    {
        await using var connection = await dataSource.OpenConnectionAsync(ct);
        var row = await connection.QuerySingleOrDefaultAsync<CheckRow>(new CommandDefinition("""
            select checked_at as CheckedAt, file_name as FileName, succeeded as Succeeded, row_count as RowCount, seconds as Seconds, error as Error
            from backup_check order by checked_at desc limit 1
            """, cancellationToken: ct));

        // checked_at returns unspecified; treated as UTC as it was written.
        return row is null ? null : new BackupCheckResponse(new DateTimeOffset(DateTime.SpecifyKind(row.CheckedAt, DateTimeKind.Utc)),
            row.FileName, row.Succeeded, row.RowCount, row.Seconds, row.Error);
    }

    private sealed class CheckRow
    {
        public string FileName { get; set; } = "";
        public DateTime CheckedAt { get; set; }
        public bool Succeeded { get; set; }
        public long? RowCount { get; set; }
        public int? Seconds { get; set; }
        public string? Error { get; set; }
    }
}
