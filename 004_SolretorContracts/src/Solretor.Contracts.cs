/*
 * Immutable records hold an activation-request payload and diagnostic snapshots for the database,
 * realtime outbox, printing, clock and storage, compared by value.
 */
namespace Solretor.Contracts {
    public sealed record ActivationRequestResponse(string Format, System.Guid InstallationId, string Fingerprint, System.Nullable<System.Guid> OrganizationId, string OrganizationName, System.DateTimeOffset GeneratedAt, string ServerVersion);

    public sealed record DatabaseDiagnostics(bool Reachable, string ServerVersion, string SchemaVersion, int AppliedMigrations, System.Nullable<long> SizeBytes, string Error);

    public sealed record RealtimeDiagnostics(int Subscribers, long OutboxPending, System.Nullable<double> OldestPendingSeconds, System.Nullable<System.DateTimeOffset> LastRelayAt);

    /// <summary>
    /// Only the last three parameters have defaults, so callers may pass just the pending and
    /// failed counts; the oldest time is then null and both agent counts are zero.
    /// </summary>
    public sealed record PrintingDiagnostics(long Pending, long Failed, System.Nullable<System.DateTimeOffset> OldestPendingAt = null, int AgentsOnline = 0, int AgentsOffline = 0);

    public sealed record ClockDiagnostics(System.DateTimeOffset ServerTime, System.Nullable<System.DateTimeOffset> HighWaterMark, bool RollbackDetected);

    public sealed record StorageDiagnostics(string DataDirectory, System.Nullable<long> FreeBytes, string LogDirectory);
}
