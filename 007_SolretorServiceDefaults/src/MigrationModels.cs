namespace Solretor.ServiceDefaults;

using System.Reflection;

/// <summary>
/// One migration script loaded from the embedded assembly resources.
/// </summary>
/// <param name="Version">Sequential integer extracted from the V&lt;N&gt; filename token.</param>
/// <param name="Description">Human-readable description extracted from the filename.</param>
/// <param name="Script">Original resource filename (e.g. "V1__create_audit_table.sql").</param>
/// <param name="Checksum">CRC-32 of the UTF-8 SQL bytes.</param>
/// <param name="Sql">Full SQL text loaded from the embedded resource.</param>
public sealed record MigrationScript(
    int Version,
    string Description,
    string Script,
    int Checksum,
    string Sql);

/// <summary>
/// Report returned by <see cref="MigrationRunner.RunAsync"/> after a completed run.
/// </summary>
/// <param name="CurrentVersion">Highest applied migration version (0 when none applied).</param>
/// <param name="Applied">Script names applied during this run; empty when already up-to-date.</param>
public sealed record MigrationReport(
    int CurrentVersion,
    IReadOnlyList<string> Applied);

/// <summary>
/// Describes where to find DB migration scripts and how to coordinate concurrent runs.
/// </summary>
/// <param name="Assembly">Assembly containing the embedded V&lt;N&gt; SQL resources.</param>
/// <param name="ResourcePrefix">Resource name prefix filter, e.g. "Solretor.Orchestration.db.migrations".</param>
/// <param name="AdvisoryLockKey">PostgreSQL advisory lock key; unique per service, e.g. 0x4D_4F_52_43_48_53_54_52.</param>
/// <param name="SentinelTable">Fully-qualified table whose existence signals prior migration.</param>
public sealed record MigrationSource(
    Assembly Assembly,
    string ResourcePrefix,
    long AdvisoryLockKey,
    string SentinelTable);
