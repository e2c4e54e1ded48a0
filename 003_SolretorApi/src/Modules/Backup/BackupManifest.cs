using System.Text.Json.Serialization;

namespace Solretor.Api.Modules.Backup;

/// <summary>
/// What a backup archive holds (its <c>solretor_meta.json</c>): the schema version the data fits,
/// and per table the columns, the row count and the hash of the copied data.
/// </summary>
/// <param name="Format">"solretor-backup/v1".</param>
/// <param name="Reason">Why it was taken (<see cref="BackupReasons"/>).</param>
/// <param name="ServerVersion">The server version that took it.</param>
/// <param name="TakenAt">When the snapshot was taken.</param>
/// <param name="SchemaVersion">The highest migration applied to the database at that moment.</param>
/// <param name="Tables">Every table of the schema except the migration history, which a restore rebuilds.</param>
public sealed record BackupManifest(
    string Format,
    string Reason,
    string ServerVersion,
    DateTimeOffset TakenAt,
    int SchemaVersion,
    IReadOnlyList<BackupTable> Tables)
{
    [JsonIgnore]
    public long TotalRows => Tables.Sum(t => t.Rows);
}

/// <summary>One table of a backup.</summary>
/// <param name="Name">The table name.</param>
/// <param name="Columns">The copied columns, in the order of the data.</param>
/// <param name="Rows">Rows in the snapshot.</param>
/// <param name="Entry">The archive entry holding the data (PostgreSQL binary COPY format).</param>
/// <param name="Sha256">Hex SHA-256 of that entry.</param>
public sealed record BackupTable(
    string Name,
    IReadOnlyList<string> Columns,
    long Rows,
    string Entry,
    string Sha256);
