/*
 * Immutable record that collects server, database, realtime, printing, license, clock, storage and
 * connectivity state into one diagnostics reply.
 */
namespace Solretor.Contracts;

/// <summary>
/// Backup and Security default to null and come last, since optional positional parameters must
/// follow the required ones.
/// </summary>
public sealed record DiagnosticsResponse(
    ServerInfoResponse Server,
    DatabaseDiagnostics Database,
    RealtimeDiagnostics Realtime,
    PrintingDiagnostics Printing,
    LicenseStatusResponse License,
    ClockDiagnostics Clock,
    StorageDiagnostics Storage,
    long UptimeSeconds,
    string InternetStatus,
    DateTimeOffset? InternetCheckedAt,
    int ActiveTerminals,
    BackupStatusResponse? Backup = null,
    SecurityStatusResponse? Security = null);
