namespace Solretor.Desktop.Services;

/// <summary>Whether the server answered lately, as the <see cref="ConnectivityMonitor"/> saw it.</summary>
public enum ServerReachability
{
    /// <summary>Nothing observed yet: no ping answered and no call made.</summary>
    Unknown,
    Reachable,
    Unreachable,
}
