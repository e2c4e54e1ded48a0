using Microsoft.Extensions.Logging;
using Solretor.ServiceDefaults;
using Npgsql;

namespace Solretor.Api.Infrastructure;

/// <summary>
/// Applies the pending organization database migrations embedded under
/// <c>migrations/</c>.
/// </summary>
/// <remarks>
/// A thin adapter over the shared Flyway runner (<see cref="FlywayMigrator"/>); resources live
/// under <c>migrations/</c> with advisory-lock key <c>4714254460760575281</c>.
/// </remarks>
public sealed class SchemaMigrator
{
    /// <summary>Advisory-lock key — literal, never derived from <c>GetHashCode</c>.</summary>
    private const long AdvisoryLockKey = 4714254460760575281L;

    /// <summary>Migration source for the org (v1) database.</summary>
    public static readonly MigrationSource Source = new(
        typeof(SchemaMigrator).Assembly, "migrations/", AdvisoryLockKey, "organization");

    /// <summary>
    /// Kept per instance so the instance MigrateAsync always targets the injected database, while
    /// the static overload accepts any target.
    /// </summary>
    private readonly NpgsqlDataSource _dataSource;
    private readonly ILogger<SchemaMigrator> _log;

    /// <summary>
    /// Both dependencies are stored as given; a migrator is created per call, so this object holds
    /// no migration state between runs.
    /// </summary>
    public SchemaMigrator(NpgsqlDataSource dataSource, ILogger<SchemaMigrator> log)
    {
        _dataSource = dataSource;
        _log = log;
    }

    /// <summary>Load the embedded resource manifest (<see cref="FlywayMigrator.LoadEmbedded"/>).</summary>
    public static IReadOnlyList<MigrationScript> LoadEmbedded()
        => FlywayMigrator.LoadEmbedded(Source.Assembly, Source.ResourcePrefix);

    /// <summary>Flyway checksum of a migration's content (see <see cref="FlywayMigrator.FlywayChecksum"/>).</summary>
    public static int FlywayChecksum(string content) => FlywayMigrator.FlywayChecksum(content);

    /// <summary>Apply pending migrations (<see cref="FlywayMigrator.MigrateAsync"/>).</summary>
    public Task<MigrationReport> MigrateAsync(CancellationToken ct)
        => new FlywayMigrator(_dataSource, Source, _log).MigrateAsync(ct);

    /// <summary>Migrate an arbitrary database to at most <paramref name="upToVersion"/>.</summary>
    public static Task<MigrationReport> MigrateAsync(NpgsqlDataSource target, ILogger log,
        int? upToVersion, CancellationToken ct)
        => new FlywayMigrator(target, Source, log).MigrateAsync(ct, upToVersion);
}
