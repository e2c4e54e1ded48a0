namespace Solretor.Desktop.Services;

/// <summary>
/// What this terminal keeps between runs, in desktop.json. PRIVACY: identifiers only — never a
/// password or token.
/// </summary>
/// <param name="ClientId">The terminal's identity, minted on first start and never changed.</param>
/// <param name="ServerUrl">The server's address as the operator confirmed it (host:port).</param>
/// <param name="PinnedInstallationId">The installation this terminal trusts; another one answering
/// at the address is shown as a mismatch.</param>
/// <param name="PinnedInstallationName">Its name, for the mismatch warning.</param>
/// <param name="PinnedAuthority">Base64 of the server's authority certificate, once the secure
/// connection was confirmed.</param>
/// <param name="RecentOperators">The last operators who signed in here, most recent first.</param>
/// <param name="BarcodeScanner">Whether scans from a keyboard-wedge scanner are captured.</param>
public sealed record DesktopSettings(
    Guid ClientId = default,
    string? ServerUrl = null,
    Guid? PinnedInstallationId = null,
    string? PinnedInstallationName = null,
    string? PinnedAuthority = null,
    IReadOnlyList<RecentOperator>? RecentOperators = null,
    bool BarcodeScanner = false)
{
    /// <summary>Never null: a file written before the list existed reads as an empty list.</summary>
    public IReadOnlyList<RecentOperator> RecentOperators { get; init; } = RecentOperators ?? [];
}

/// <summary>Where the settings live; tests swap in one that keeps them in memory.</summary>
public interface ISettingsStore
{
    /// <summary>The file's full path, shown on the connection and diagnostics screens.</summary>
    string FilePath { get; }

    DesktopSettings Load();

    void Save(DesktopSettings settings);
}
