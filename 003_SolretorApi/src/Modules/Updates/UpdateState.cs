namespace Solretor.Api.Modules.Updates;

/// <summary>
/// A version of the server on this machine. A null <paramref name="Directory"/> is the version the
/// supervisor was installed with, which runs from its own install root.
/// </summary>
public sealed record InstalledVersion(string Version, string? Directory);

/// <summary>
/// An update asked for and not yet confirmed: the supervisor starts <paramref name="Target"/>, and
/// goes back to <paramref name="From"/> and restores <paramref name="BackupFile"/> when the start
/// fails.
/// </summary>
/// <param name="RequestedAt">When the update was applied.</param>
/// <param name="Attempts">Starts of <paramref name="Target"/> so far; counted before each start.</param>
public sealed record PendingUpdate(
    InstalledVersion Target,
    InstalledVersion From,
    string BackupFile,
    DateTimeOffset RequestedAt,
    int Attempts);

/// <summary>How the latest update ended, as shown to the operator.</summary>
public sealed record UpdateResult(DateTimeOffset At, string Version, bool Succeeded, string Message);

/// <summary>
/// What the supervisor and the server agree on about versions: the one running, the one before it
/// (kept for a way back), the update being tried and the last outcome. All null on a machine that
/// never updated.
/// </summary>
public sealed record UpdateState(
    InstalledVersion? Current,
    InstalledVersion? Previous,
    PendingUpdate? Pending,
    UpdateResult? LastResult)
{
    public static readonly UpdateState Empty = new(null, null, null, null);
}
