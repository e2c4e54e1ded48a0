/*
 * Restores an encrypted backup over the live database without touching it until the very end. The
 * file is decrypted into a temporary zip beside it and its manifest is checked. The contents are
 * restored into a newly created database, and only then are names swapped, so the old database
 * survives under an "_antes_" name. One UTC stamp names the temporary zip, the restore database
 * and the kept database. A backup made under another installation's key opens only with a recovery
 * key, and that key is adopted after the swap.
 */
using Dapper;
using Solretor.Api.Shared;
using Npgsql;

namespace Solretor.Api.Modules.Backup;

public static class BackupRestore
{
    public static async Task<RestoreResult> ReplaceDatabaseAsync(string connectionString, string backupFile,
        InstallationKeys keys, string? recoveryKey, DateTimeOffset now, ILogger log, CancellationToken ct)
    {
        // Database names cannot be bound as parameters in DDL, so they are quoted by hand with
        // embedded quotes doubled, e.g. ab"c becomes "ab""c".
        string Quote(string identifier) => '"' + identifier.Replace("\"", "\"\"") + '"';
        var target = new NpgsqlConnectionStringBuilder(connectionString);
        var database = target.Database ?? throw new InvalidOperationException("ConnectionStrings:Mesa sem banco.");
        var stamp = now.UtcDateTime.ToString("yyyyMMddHHmmss");
        var restoring = $"{database}_restauracao_{stamp}";
        var previous = $"{database}_antes_{stamp}";
        // Create, terminate and rename run from the "postgres" database because PostgreSQL will
        // not rename a database that has open sessions, including the caller's own.
        var admin = new NpgsqlConnectionStringBuilder(connectionString) { Database = "postgres", Pooling = false }.ConnectionString;
        // The header is read up front so that header.Recovery is still available for Adopt after
        // decryption.
        var header = await BackupCrypto.ReadHeaderAsync(backupFile, ct);
        byte[]? foreignDataKey = null;
        var plainZip = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(backupFile))!, $".restauracao-{stamp}.zip");
        try
        {
            // A backup under this installation's key id opens with the local key. Otherwise the
            // recovery key must unwrap h.Recovery, and that unwrapped data key is remembered for
            // Adopt.
            await BackupCrypto.DecryptAsync(backupFile, plainZip, h =>
            {
                if (h.KeyId == keys.KeyId) return keys.BackupKey;
                if (recoveryKey is null || h.Recovery is null) return null;
                foreignDataKey = InstallationKeys.Unwrap(h.Recovery, recoveryKey)
                    ?? throw new BackupFormatException("A chave de recuperação informada não abre este backup.");
                return InstallationKeys.DeriveBackupKey(foreignDataKey);
            }, ct);
            // The decrypted archive is checked, objects included, before any database is created.
            await BackupArchive.ReadManifestAsync(plainZip, verifyObjects: true, ct);
            await using (var admin0 = new NpgsqlConnection(admin))
            {
                await admin0.OpenAsync(ct);
                await admin0.ExecuteAsync($"create database {Quote(restoring)}");
            }
            // With pooling off, the restore connections really close when disposed, leaving no
            // session that would block renaming this database.
            var restoringDb = new NpgsqlConnectionStringBuilder(connectionString) { Database = restoring, Pooling = false }.ConnectionString;
            BackupManifest manifest;
            try
            {
                await using var restoringSource = Npgsql.NpgsqlDataSource.Create(restoringDb);
                manifest = await BackupArchive.RestoreAsync(plainZip, restoringSource, log, ct, true);
            }
            catch
            {
                // Cleanup uses CancellationToken.None so the half-restored database is still
                // dropped after cancellation; the live database has not been touched yet.
                await using var cleanup = new NpgsqlConnection(admin);
                await cleanup.OpenAsync(CancellationToken.None);
                await cleanup.ExecuteAsync($"drop database if exists {Quote(restoring)} with (force)");
                throw;
            }
            // Pooled connections from this process to the live database are closed before the
            // rename, which needs the database free of sessions.
            NpgsqlConnection.ClearAllPools();
            await using (var admin1 = new NpgsqlConnection(admin))
            {
                await admin1.OpenAsync(ct);
                await admin1.ExecuteAsync("select pg_terminate_backend(pid) from pg_stat_activity where datname = @database and pid <> pg_backend_pid()", new { database });
                // The live database is renamed out first so its name is free for the restored one.
                await admin1.ExecuteAsync($"alter database {Quote(database)} rename to {Quote(previous)}");
                await admin1.ExecuteAsync($"alter database {Quote(restoring)} rename to {Quote(database)}");
            }
            // The foreign key is adopted only after the swap has succeeded.
            if (foreignDataKey is not null) keys.Adopt(foreignDataKey, header.Recovery, stamp);
            return new RestoreResult(manifest, database, previous, foreignDataKey is not null);
        }
        finally { File.Delete(plainZip); }
    }
}
