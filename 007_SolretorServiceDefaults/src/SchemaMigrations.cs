/*
 * Applies versioned SQL migrations embedded in an assembly to PostgreSQL, keeping the table layout
 * and CRC32 checksum of Flyway's flyway_schema_history. MigrateAsync loads scripts through
 * LoadEmbedded, sorted by version, and takes an advisory lock on one connection. It then creates
 * the history table if absent and validates the whole history before changing anything. A failed
 * row, an unknown version, a changed checksum, a gap below the current version or a sentinel table
 * without history each abort with SchemaMigrationException. Pending scripts then run one
 * transaction apiece, each with its history row, and the lock is released in finally.
 */
using System.Data.Common;
using System.Diagnostics;
using System.IO.Hashing;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Dapper;
using Microsoft.Extensions.Logging;
using Npgsql;

namespace Solretor.ServiceDefaults;

// Migrations versionadas, aplicadas sem dependência de Java/CLI.
//
// Contrato compatível com o Flyway: tabela flyway_schema_history, versões V<n>,
// checksum = CRC32 das linhas.
public sealed class SchemaMigrationException(string message) : Exception(message);

public sealed partial class FlywayMigrator(NpgsqlDataSource dataSource, MigrationSource source, ILogger log)
{
    /// <summary>
    /// Only EnsureHistoryTableAsync uses this constant. The other SQL in this class spells the name
    /// inline, so a rename must touch both.
    /// </summary>
    private const string HistoryTable = "flyway_schema_history";

    // Lê V<n>__descricao.sql embutidas no assembly e calcula o checksum.
    public static IReadOnlyList<MigrationScript> LoadEmbedded(Assembly assembly, string resourcePrefix)
    {
        var scripts = new List<MigrationScript>();
        // Resources outside the prefix are ignored, but any resource inside it that doesn't match
        // ScriptName fails the whole load.
        foreach (var name in assembly.GetManifestResourceNames().Where(n => n.StartsWith(resourcePrefix, StringComparison.Ordinal)))
        {
            // For example, with prefix "X.Migrations." the resource
            // "X.Migrations.V3__add_index.sql" yields file "V3__add_index.sql", version 3 and
            // description "add index".
            var file = name[resourcePrefix.Length..];
            var match = ScriptName().Match(file);
            if (!match.Success)
            {
                throw new SchemaMigrationException($"Nome de migration fora do padrão V<n>__descricao.sql: {file}");
            }

            using var stream = assembly.GetManifestResourceStream(name)!;
            using var reader = new StreamReader(stream, Encoding.UTF8);
            var sql = reader.ReadToEnd();
            // A version with more digits than an int holds makes int.Parse throw
            // OverflowException.
            scripts.Add(new MigrationScript(
                int.Parse(match.Groups["version"].Value),
                match.Groups["description"].Value.Replace('_', ' '),
                file,
                FlywayChecksum(sql),
                sql));
        }

        // Sorted ascending so MigrateAsync applies scripts in version order. Two resources with
        // the same version both survive here, but they make ToDictionary in MigrateAsync throw.
        return scripts.OrderBy(s => s.Version).ToList();
    }

    // CRC32 das linhas sem terminador — algoritmo do ChecksumCalculator do Flyway; mudá-lo desalinha todos os bancos.
    public static int FlywayChecksum(string content)
    {
        var crc = new Crc32();
        // A leading BOM is dropped and ReadLine strips \n, \r\n or \r, so only line contents feed
        // the CRC. Thus "a\nb", "a\r\nb" and even "ab" give the same checksum.
        using var reader = new StringReader(content.StartsWith('\uFEFF') ? content[1..] : content);
        while (reader.ReadLine() is { } line)
        {
            crc.Append(Encoding.UTF8.GetBytes(line));
        }

        // The unchecked cast reinterprets the unsigned CRC as a signed int to fit the integer
        // column. CRCs above int.MaxValue come out negative.
        return (int)crc.GetCurrentHashAsUInt32();
    }

    public async Task<MigrationReport> MigrateAsync(CancellationToken ct, int? upToVersion = null)
    {
        // upToVersion drops scripts above it; null keeps them all.
        var scripts = LoadEmbedded(source.Assembly, source.ResourcePrefix)
            .Where(s => upToVersion is null || s.Version <= upToVersion)
            .ToList();

        await using var connection = await dataSource.OpenConnectionAsync(ct);
        // Uma aplicação de migrations por vez.
        await connection.ExecuteAsync("select pg_advisory_lock(@key)", new { key = source.AdvisoryLockKey });
        // pg_advisory_lock is session-level and waits for any other holder. That is why every
        // later step, and the unlock in finally, runs on this same connection.
        try
        {
            await EnsureHistoryTableAsync(connection, ct);
            var applied = (await connection.QueryAsync<HistoryRow>(
                "select installed_rank as InstalledRank, version as Version, type as Type, script as Script, checksum as Checksum, success as Success from flyway_schema_history order by installed_rank")).ToList();

            var scriptsByVersion = scripts.ToDictionary(s => s.Version);

            // 1. Tudo que já está na tabela deve existir neste assembly com o mesmo checksum.
            var baseline = 0;
            // Every row is checked before any script is applied, so one bad row blocks startup
            // entirely.
            foreach (var row in applied)
            {
                if (!row.Success)
                {
                    throw new SchemaMigrationException($"A migration {row.Script} falhou anteriormente. Restaure o backup ou corrija o banco antes de iniciar o servidor.");
                }

                // Rows with a null or non-integer version are checked only for the success flag.
                if (row.Version is null || !int.TryParse(row.Version, out var rowVersion)) continue;

                // Baseline rows only raise the floor. For example, a BASELINE at 5 makes scripts 1
                // through 5 count as already present.
                if (row.Type == "BASELINE")
                {
                    baseline = Math.Max(baseline, rowVersion);
                    continue;
                }

                if (!scriptsByVersion.TryGetValue(rowVersion, out var current))
                {
                    throw new SchemaMigrationException($"O banco já tem a migration V{rowVersion}, desconhecida por este servidor: o banco é mais novo que o programa. Atualize o servidor; não use uma versão anterior sobre este banco.");
                }

                // A null checksum never equals a script's checksum, so a versioned SQL row without
                // one is reported as altered.
                if (row.Checksum != current.Checksum)
                {
                    throw new SchemaMigrationException($"A migration {row.Script} foi alterada depois de aplicada (checksum {row.Checksum} ≠ {current.Checksum}). Migrations aplicadas são imutáveis.");
                }
            }

            var appliedVersions = applied
                .Where(r => r.Success && r.Version is not null && r.Type != "BASELINE")
                .Select(r => int.Parse(r.Version!)).ToHashSet();
            // For example, baseline 5 with applied {6, 7} gives 7, and an empty history gives 0.
            var current2 = appliedVersions.Count == 0 ? baseline : Math.Max(baseline, appliedVersions.Max());

            // 2. Migration fora de ordem no meio da faixa = outro ramo publicado: scripts não são
            //    comutativos, então aplicar de trás para a frente corromperia o banco em silêncio.
            var outOfOrder = scripts.Where(s => s.Version <= current2 && s.Version > baseline && !appliedVersions.Contains(s.Version)).ToList();
            // For example, baseline 0 with applied {1, 3} sets the current version to 3, so script
            // 2 is reported here.
            if (outOfOrder.Count > 0)
            {
                throw new SchemaMigrationException($"Migration fora de ordem não aplicada: {outOfOrder[0].Script}.");
            }

            // 3. Banco com tabelas mas sem histórico: versão desconhecida — nunca chutar baseline.
            if (applied.Count == 0 && await HasApplicationTablesAsync(connection, source.SentinelTable))
            {
                // Only a table named source.SentinelTable in the current schema counts, and only
                // when the history has no rows at all.
                throw new SchemaMigrationException(
                    "O banco tem tabelas mas nenhum histórico de migrations. Não é seguro assumir a versão do schema.");
            }

            var newlyApplied = new List<string>();
            // Ranks continue after the highest existing installed_rank, which is the table's
            // primary key.
            var rank = applied.Count == 0 ? 0 : applied.Max(r => r.InstalledRank);

            // Scripts run ascending from just above the current version. For example, a database
            // at V7 with scripts 1 through 9 gets 8, then 9.
            foreach (var script in scripts.Where(s => s.Version > current2))
            {
                var started = Stopwatch.GetTimestamp();
                // The script and its history row share this transaction. If the script throws,
                // disposal rolls both back, no row is written, and the exception leaves after the
                // lock is released.
                await using var transaction = await connection.BeginTransactionAsync(ct);
                await using var command = new NpgsqlCommand(script.Sql, connection, transaction);
                command.CommandTimeout = 0; // archives grandes levam minutos; sem teto de tempo
                await command.ExecuteNonQueryAsync(ct);

                // The elapsed time is taken before this insert and truncated to whole
                // milliseconds.
                await connection.ExecuteAsync("""
                    insert into flyway_schema_history (installed_rank, version, description, type, script, checksum, installed_by, execution_time, success)
                    values (@rank, @version, @description, 'SQL', @script, @checksum, current_user, @elapsed, true)
                    """,
                    new
                    {
                        rank = ++rank,
                        version = script.Version.ToString(),
                        description = script.Description,
                        script = script.Script,
                        checksum = script.Checksum,
                        elapsed = (int)Stopwatch.GetElapsedTime(started).TotalMilliseconds
                    },
                    transaction: transaction);
                await transaction.CommitAsync(ct);
                // Advanced only after commit, so the report's version is the last script actually
                // committed.
                current2 = script.Version;
                newlyApplied.Add(script.Script);
                log.LogInformation("Applied migration {Script}", script.Script);
            }

            if (newlyApplied.Count == 0)
            {
                log.LogInformation("Schema up to date at V{Version}", current2);
            }

            return new MigrationReport(current2, newlyApplied);
        }
        finally
        {
            await connection.ExecuteAsync("select pg_advisory_unlock(@key)", new { key = source.AdvisoryLockKey });
        }
    }

    /// <summary>
    /// Looks only in current_schema(), the first existing schema on the connection's search_path,
    /// which is also where the unqualified create below lands.
    /// </summary>
    private static async Task EnsureHistoryTableAsync(NpgsqlConnection connection, CancellationToken ct)
    {
        var exists = await connection.ExecuteScalarAsync<bool>(
            "select exists (select 1 from information_schema.tables where table_schema = current_schema() and table_name = @name)",
            new { name = HistoryTable });
        if (exists) return;

        // O formato que importa é o CONTRATO (colunas/nomes/semântica), alinhado ao emitido pelo
        // Flyway — assim banco legado e banco novo respondem igual.
        await using var command = new NpgsqlCommand("""
            create table "flyway_schema_history" (
                "installed_rank" int not null,
                "version" varchar(50),
                "description" varchar(200) not null,
                "type" varchar(20) not null,
                "script" varchar(1000) not null,
                "checksum" integer,
                "installed_by" varchar(100) not null,
                "installed_on" timestamp not null default now(),
                "execution_time" integer not null,
                "success" boolean not null
            );
            alter table "flyway_schema_history" add constraint "flyway_schema_history_pk" primary key ("installed_rank");
            create index "flyway_schema_history_s_idx" on "flyway_schema_history" ("success");
            """, connection);
        await command.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Runs the same existence query as the history check, using the sentinel table name.
    /// </summary>
    private static Task<bool> HasApplicationTablesAsync(NpgsqlConnection connection, string sentinelTable) =>
        connection.ExecuteScalarAsync<bool>(
            "select exists (select 1 from information_schema.tables where table_schema = current_schema() and table_name = @name)",
            new { name = sentinelTable });

    /// <summary>
    /// Descriptions allow only lowercase letters, digits and underscores. V12__add_users.sql
    /// matches; V12__AddUsers.sql and V1.1__x.sql don't.
    /// </summary>
    [GeneratedRegex(@"^V(?<version>\d+)__(?<description>[a-z0-9_]+)\.sql$")]
    private static partial Regex ScriptName();

    /// <summary>
    /// Dapper target for the history select, whose column aliases match these property names.
    /// Version stays a string because history rows may hold null or non-numeric versions.
    /// </summary>
    private sealed class HistoryRow
    {
        public int InstalledRank { get; set; }
        public string? Version { get; set; }
        public string Type { get; set; } = "";
        public string Script { get; set; } = "";
        public int? Checksum { get; set; }
        public bool Success { get; set; }
    }
}
