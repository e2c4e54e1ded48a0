using System.Data;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using Dapper;
using Npgsql;
using Solretor.Api.Infrastructure;

namespace Solretor.Api.Modules.Backup;

/// <summary>
/// The plain backup archive: a zip with one entry per table in PostgreSQL's binary COPY format,
/// taken from one snapshot, and a manifest (<see cref="BackupManifest"/>). The schema is not in the
/// archive: a restore builds it with this build's migrations up to the manifest's version and
/// copies the rows in, so only a server that knows that schema can restore the file.
/// </summary>
public static class BackupArchive
{
    public const string Format = "solretor-backup/v1";
    private const string ManifestEntry = "solretor_meta.json";
    private const string HistoryTable = "flyway_schema_history";
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    /// <summary>
    /// Writes the archive of the whole database. Every table is read inside one repeatable-read,
    /// read-only transaction, so the copy is consistent across tables while the server keeps
    /// working.
    /// </summary>
    public static async Task<BackupManifest> WriteAsync(NpgsqlDataSource dataSource, string path, string reason,
        string serverVersion, DateTimeOffset takenAt, CancellationToken ct)
    {
        await using var connection = await dataSource.OpenConnectionAsync(ct);
        await using var transaction = await connection.BeginTransactionAsync(IsolationLevel.RepeatableRead, ct);
        await connection.ExecuteAsync(new CommandDefinition("set transaction read only", transaction: transaction, cancellationToken: ct));

        // A database no migration ever ran on has no history table; its schema version is 0.
        var hasHistory = await connection.ExecuteScalarAsync<bool>(new CommandDefinition(
            $"select to_regclass('{HistoryTable}') is not null", transaction: transaction, cancellationToken: ct));
        var schemaVersion = hasHistory
            ? await connection.ExecuteScalarAsync<int?>(new CommandDefinition(
                $"select max(version::int) from {HistoryTable} where success and version is not null",
                transaction: transaction, cancellationToken: ct)) ?? 0
            : 0;
        var tables = (await connection.QueryAsync<string>(new CommandDefinition(
            """
            select table_name from information_schema.tables
            where table_schema = current_schema() and table_type = 'BASE TABLE' and table_name <> @history
            order by table_name
            """, new { history = HistoryTable }, transaction, cancellationToken: ct))).ToList();

        var written = new List<BackupTable>(tables.Count);
        await using (var file = File.Create(path))
        using (var zip = new ZipArchive(file, ZipArchiveMode.Create))
        {
            foreach (var table in tables)
            {
                // Generated columns are left out: COPY cannot write them, and the restore computes
                // them again.
                var columns = (await connection.QueryAsync<string>(new CommandDefinition(
                    """
                    select column_name from information_schema.columns
                    where table_schema = current_schema() and table_name = @table and is_generated = 'NEVER'
                    order by ordinal_position
                    """, new { table }, transaction, cancellationToken: ct))).ToList();
                var rows = await connection.ExecuteScalarAsync<long>(new CommandDefinition(
                    $"select count(*) from {Identifier(table)}", transaction: transaction, cancellationToken: ct));

                var entryName = $"tabelas/{table}.copy";
                using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                await using (var entry = zip.CreateEntry(entryName, CompressionLevel.Fastest).Open())
                await using (var copy = await connection.BeginRawBinaryCopyAsync(
                    $"copy {Identifier(table)} ({ColumnList(columns)}) to stdout (format binary)", ct))
                {
                    await PumpAsync(copy, entry, hash, ct);
                }

                written.Add(new BackupTable(table, columns, rows, entryName, Convert.ToHexStringLower(hash.GetHashAndReset())));
            }

            var manifest = new BackupManifest(Format, reason, serverVersion, takenAt, schemaVersion, written);
            await using (var entry = zip.CreateEntry(ManifestEntry, CompressionLevel.Fastest).Open())
                await JsonSerializer.SerializeAsync(entry, manifest, Json, ct);

            await transaction.CommitAsync(ct);
            return manifest;
        }
    }

    /// <summary>
    /// Reads the manifest and checks that every table it names is in the archive; with
    /// <paramref name="verifyObjects"/> also that each table's data still has the recorded hash.
    /// </summary>
    public static async Task<BackupManifest> ReadManifestAsync(string path, bool verifyObjects, CancellationToken ct)
    {
        try
        {
            await using var file = File.OpenRead(path);
            using var zip = new ZipArchive(file, ZipArchiveMode.Read);
            var manifest = await ReadManifestAsync(zip, ct);
            foreach (var table in manifest.Tables)
            {
                var entry = zip.GetEntry(table.Entry)
                    ?? throw new BackupFormatException($"Backup incompleto: faltam os dados da tabela {table.Name}.");
                if (!verifyObjects) continue;

                using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                await using var data = entry.Open();
                await PumpAsync(data, Stream.Null, hash, ct);
                if (!string.Equals(Convert.ToHexStringLower(hash.GetHashAndReset()), table.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new BackupFormatException($"Backup corrompido: os dados da tabela {table.Name} não conferem.");
            }

            return manifest;
        }
        catch (InvalidDataException)
        {
            throw new BackupFormatException("O arquivo não é um backup do Solretor ou está corrompido.");
        }
    }

    /// <summary>
    /// Restores the archive into <paramref name="target"/>, an empty database or one of this
    /// schema: migrates it to the backup's schema version, empties its tables and copies every table
    /// back in one transaction, parents before the tables that reference them. Each table's data is
    /// checked against its hash before the commit, so a damaged archive leaves nothing behind.
    /// </summary>
    /// <param name="needsRawKey">
    /// The restored database is going to be used: the sequences behind key columns are moved past
    /// the highest restored key, so new rows do not collide with restored ones. A scratch restore
    /// that is only counted and dropped skips it.
    /// </param>
    public static async Task<BackupManifest> RestoreAsync(string path, NpgsqlDataSource target, ILogger log,
        CancellationToken ct, bool needsRawKey)
    {
        try
        {
            await using var file = File.OpenRead(path);
            using var zip = new ZipArchive(file, ZipArchiveMode.Read);
            var manifest = await ReadManifestAsync(zip, ct);

            var known = SchemaMigrator.LoadEmbedded().Select(m => m.Version).DefaultIfEmpty(0).Max();
            if (manifest.SchemaVersion > known)
                throw new BackupFormatException(
                    $"Este backup é de uma versão mais nova do Solretor (esquema {manifest.SchemaVersion}); esta versão conhece até o esquema {known}.");
            await SchemaMigrator.MigrateAsync(target, log, manifest.SchemaVersion, ct);

            await using var connection = await target.OpenConnectionAsync(ct);
            await using var transaction = await connection.BeginTransactionAsync(ct);
            var existing = (await connection.QueryAsync<string>(new CommandDefinition(
                "select table_name from information_schema.tables where table_schema = current_schema() and table_type = 'BASE TABLE'",
                transaction: transaction, cancellationToken: ct))).ToHashSet(StringComparer.Ordinal);
            var missing = manifest.Tables.FirstOrDefault(t => !existing.Contains(t.Name));
            if (missing is not null)
                throw new BackupFormatException($"O esquema desta versão não tem a tabela {missing.Name} do backup.");

            // Rows the migrations seeded are replaced by the backup's own.
            if (manifest.Tables.Count > 0)
                await connection.ExecuteAsync(new CommandDefinition(
                    $"truncate table {string.Join(", ", manifest.Tables.Select(t => Identifier(t.Name)))} cascade",
                    transaction: transaction, cancellationToken: ct));

            foreach (var table in await LoadOrderAsync(connection, transaction, manifest.Tables, ct))
            {
                var entry = zip.GetEntry(table.Entry)
                    ?? throw new BackupFormatException($"Backup incompleto: faltam os dados da tabela {table.Name}.");
                using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                await using (var data = entry.Open())
                await using (var copy = await connection.BeginRawBinaryCopyAsync(
                    $"copy {Identifier(table.Name)} ({ColumnList(table.Columns)}) from stdin (format binary)", ct))
                {
                    await PumpAsync(data, copy, hash, ct);
                }

                if (!string.Equals(Convert.ToHexStringLower(hash.GetHashAndReset()), table.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new BackupFormatException($"Backup corrompido: os dados da tabela {table.Name} não conferem.");
            }

            if (needsRawKey)
                await AdvanceSequencesAsync(connection, transaction, ct);

            await transaction.CommitAsync(ct);
            log.LogInformation("Backup of {TakenAt} restored: {Tables} tables, {Rows} rows, schema {Schema}",
                manifest.TakenAt, manifest.Tables.Count, manifest.TotalRows, manifest.SchemaVersion);
            return manifest;
        }
        catch (InvalidDataException)
        {
            throw new BackupFormatException("O arquivo não é um backup do Solretor ou está corrompido.");
        }
    }

    private static async Task<BackupManifest> ReadManifestAsync(ZipArchive zip, CancellationToken ct)
    {
        var entry = zip.GetEntry(ManifestEntry)
            ?? throw new BackupFormatException("O arquivo não é um backup do Solretor: falta o manifesto.");
        BackupManifest? manifest;
        try
        {
            await using var stream = entry.Open();
            manifest = await JsonSerializer.DeserializeAsync<BackupManifest>(stream, Json, ct);
        }
        catch (JsonException)
        {
            throw new BackupFormatException("O manifesto do backup está ilegível.");
        }

        if (manifest is null || manifest.Format != Format || manifest.Tables is null)
            throw new BackupFormatException("Formato de backup desconhecido.");
        return manifest;
    }

    /// <summary>
    /// Referenced tables first, so each COPY finds the rows its foreign keys point at. Tables caught
    /// in a cycle of references keep their archive order at the end.
    /// </summary>
    private static async Task<IReadOnlyList<BackupTable>> LoadOrderAsync(NpgsqlConnection connection,
        NpgsqlTransaction transaction, IReadOnlyList<BackupTable> tables, CancellationToken ct)
    {
        var references = (await connection.QueryAsync<(string Child, string Parent)>(new CommandDefinition(
            """
            select child.relname, parent.relname
            from pg_constraint c
            join pg_class child on child.oid = c.conrelid
            join pg_class parent on parent.oid = c.confrelid
            where c.contype = 'f' and child.relnamespace = current_schema()::regnamespace and c.conrelid <> c.confrelid
            """, transaction: transaction, cancellationToken: ct))).ToList();

        var pending = tables.ToList();
        var ordered = new List<BackupTable>(pending.Count);
        var placed = new HashSet<string>(StringComparer.Ordinal);
        while (pending.Count > 0)
        {
            var ready = pending.Where(t => references.All(r => r.Child != t.Name
                || placed.Contains(r.Parent) || pending.All(p => p.Name != r.Parent))).ToList();
            if (ready.Count == 0)
                ready = pending.ToList();
            foreach (var table in ready)
            {
                ordered.Add(table);
                placed.Add(table.Name);
                pending.Remove(table);
            }
        }

        return ordered;
    }

    /// <summary>Sets every sequence owned by a column of the schema to follow that column's highest value.</summary>
    private static async Task AdvanceSequencesAsync(NpgsqlConnection connection, NpgsqlTransaction transaction, CancellationToken ct)
    {
        var owned = await connection.QueryAsync<(string Sequence, string Table, string Column)>(new CommandDefinition(
            """
            select s.relname, t.relname, a.attname
            from pg_class s
            join pg_depend d on d.objid = s.oid and d.classid = 'pg_class'::regclass and d.deptype in ('a', 'i')
            join pg_class t on t.oid = d.refobjid
            join pg_attribute a on a.attrelid = t.oid and a.attnum = d.refobjsubid
            where s.relkind = 'S' and s.relnamespace = current_schema()::regnamespace
            """, transaction: transaction, cancellationToken: ct));
        foreach (var (sequence, table, column) in owned)
            await connection.ExecuteAsync(new CommandDefinition(
                $"select setval(cast(@sequence as regclass), coalesce((select max({Identifier(column)}) from {Identifier(table)}), 0) + 1, false)",
                new { sequence = Identifier(sequence) }, transaction, cancellationToken: ct));
    }

    private static async Task PumpAsync(Stream source, Stream destination, IncrementalHash hash, CancellationToken ct)
    {
        var buffer = new byte[81920];
        int read;
        while ((read = await source.ReadAsync(buffer, ct)) > 0)
        {
            hash.AppendData(buffer, 0, read);
            await destination.WriteAsync(buffer.AsMemory(0, read), ct);
        }
    }

    private static string ColumnList(IEnumerable<string> columns) => string.Join(", ", columns.Select(Identifier));

    /// <summary>Quotes a name and doubles embedded quotes, so no table or column name breaks out of the SQL.</summary>
    private static string Identifier(string name) => "\"" + name.Replace("\"", "\"\"") + "\"";
}
