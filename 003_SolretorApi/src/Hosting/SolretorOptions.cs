using Solretor.Api.Modules.Backup;

namespace Solretor.Api.Hosting;

/// <summary>Options that vary by installation, kept in configuration and never in source.</summary>
public sealed class SolretorOptions
{
    public const string Section = "Solretor";

    /// <summary>Identifies the installation in logs and exports.</summary>
    public string? InstallationName { get; set; }

    /// <summary>
    /// Defaults to "LOCAL" when configuration gives no mode.
    /// </summary>
    public string Mode { get; set; } = "LOCAL";

    /// <summary>Where files that must survive a restart are kept.</summary>
    public string? DataDirectory { get; set; }

    /// <summary>How long startup waits for the database, in seconds.</summary>
    public int DatabaseStartupTimeoutSeconds { get; set; } = 300;

    /// <summary>
    /// Where the desktop web UI is found, so links point at a page that exists.
    /// </summary>
    public string? WebRoot { get; set; }

    /// <summary>Backup settings.</summary>
    public BackupOptions Backup { get; set; } = new();

    public SecurityOptions Security { get; set; } = new();
    public UpdatesOptions Updates { get; set; } = new();
    public TlsOptions Tls { get; set; } = new();
    public PrintingOptions Printing { get; set; } = new();
    public LicensingOptions Licensing { get; set; } = new();

    /// <summary>Anonymous use counts.</summary>
    public TelemetryOptions Telemetry { get; set; } = new();

    /// <summary>What the local check against the outside world is measured from.</summary>
    public InternetProbeOptions InternetProbe { get; set; } = new();

    /// <summary>The fiscal-printer conformance check.</summary>
    public FiscalOptions Fiscal { get; set; } = new();

    /// <summary>Payment settings.</summary>
    public PaymentOptions Payments { get; set; } = new();

    /// <summary>
    /// The minimum desktop version required; the UI gate blocks
    /// anything below this read from configuration, never from source.
    /// </summary>
    public string MinDesktopVersion { get; set; } = "0.2.0";

    /// <summary>Where the installation waits for the local database to accept work.</summary>
    public EmbeddedDatabaseOptions EmbeddedDatabase { get; set; } = new();

    public bool Demo { get; set; }
}

public sealed class SecurityOptions
{
    /// <summary>Session lifetimes: idle expiry and absolute expiry.</summary>
    public int SessionIdleHours { get; set; } = 12;
    /// <summary>
    /// With the defaults, a session ends after 12 idle hours or 16 hours in all, whichever comes
    /// first.
    /// </summary>
    public int SessionAbsoluteHours { get; set; } = 16;

    /// <summary>Lockout after repeated failures.</summary>
    public int MaxFailedLogins { get; set; } = 5;
    /// <summary>
    /// With the defaults, five failures lock the account for five minutes.
    /// </summary>
    public int LockoutMinutes { get; set; } = 5;

    /// <summary>Requests to log in allowed per address per minute.</summary>
    public int LoginAttemptsPerMinutePerAddress { get; set; } = 10;

    /// <summary>Enables development sign-in.</summary>
    public bool DevAuth { get; set; }

    /// <summary>
    /// Refuse to start when a local fixed disk lacks drive-wide encryption (BitLocker).
    /// </summary>
    public bool RequireEncryptedDisk { get; set; }
}

/// <summary>When backups run, how many are kept, and where copies go.</summary>
public sealed class BackupOptions
{
    public bool Enabled { get; set; } = true;

    /// <summary>Where each backup is also copied.</summary>
    public string? CopyTo { get; set; }

    /// <summary>The local hour of the daily backup.</summary>
    public int DailyHour { get; set; } = 4;

    /// <summary>How many daily and weekly backups are kept.</summary>
    public int KeepDaily { get; set; } = 14;
    /// <summary>
    /// With the defaults, fourteen daily and eight weekly backups are kept, about two months back.
    /// </summary>
    public int KeepWeekly { get; set; } = 8;

    /// <summary>The shortest gap between two runs.</summary>
    public int MinMinutesBetweenRuns { get; set; } = 10;

    public RemoteBackupOptions Remote { get; set; } = new();

    /// <summary>Days between checks that a backup can be restored.</summary>
    public int VerifyEveryDays { get; set; } = 30;
}

/// <summary>Where receipts and labels wait to be printed, and the server's pickup of them.</summary>
public sealed class PrintingOptions
{
    /// <summary>The server prints jobs the peripherals agent has not fetched, and fiscal receipts.</summary>
    public bool ServerDispatch { get; set; } = true;

    /// <summary>How often undelivered print jobs are looked at.</summary>
    public int PollSeconds { get; set; } = 2;
}

/// <summary>The automatic software update check, kept in configuration so a site can switch it off.</summary>
public sealed class UpdatesOptions
{
    /// <summary>Whether releases are downloaded without asking.</summary>
    public bool AutoDownload { get; set; } = true;

    /// <summary>
    /// How long a downloaded release may wait for a quiet moment before it is applied anyway.
    /// </summary>
    public int ReadyTimeoutSeconds { get; set; } = 600;

    /// <summary>Hours between checks of the release manifest.</summary>
    public int CheckIntervalHours { get; set; } = 6;

    /// <summary>
    /// The release feed (a JSON list of published packages); unset, the online check is off and
    /// updates arrive only as uploaded packages.
    /// </summary>
    public string? FeedUrl { get; set; }

    /// <summary>Releases kept beside the running one, so a bad update has somewhere to roll back to.</summary>
    public int KeepVersions { get; set; } = 2;

    /// <summary>Files holding public signing keys for development releases.</summary>
    public List<string> DevelopmentReleaseKeyFiles { get; set; } = [];
}

/// <summary>
/// The embedded local database: where it lives and how the server is pointed at it.
/// </summary>
public sealed class EmbeddedDatabaseOptions
{
    /// <summary>
    /// Off unless configuration turns it on.
    /// </summary>
    public bool Enabled { get; set; }

    /// <summary>Where the database's own files (data directory, config) are kept.</summary>
    public string? DataDirectory { get; set; }

    /// <summary>Where the database server binary lives.</summary>
    public string? BinDirectory { get; set; }

    /// <summary>The port the embedded server listens on.</summary>
    public int Port { get; set; } = 54329;

    /// <summary>The database and role the application connects as.</summary>
    public string Database { get; set; } = "solretor";
    public string User { get; set; } = "solretor";
}

/// <summary>The signed licence projection and how it is renewed.</summary>
public sealed class LicensingOptions
{
    /// <summary>
    /// Signing keys whose licences this build agrees to check, by key id.
    /// None are compiled in.
    /// </summary>
    public Dictionary<string, string> DevelopmentPublicKeys { get; set; } = new(StringComparer.Ordinal);

    /// <summary>Whether the development keys above are trusted.</summary>
    public bool TrustDevelopmentKeys { get; set; }

    /// <summary>Days a new installation runs on trial.</summary>
    public int TrialDays { get; set; } = 7;

    /// <summary>
    /// Days before the end at which a licence counts as expiring soon.
    /// </summary>
    public int ExpiringSoonDays { get; set; } = 15;

    /// <summary>How long a moved licence keeps its entitlements before falling back to the trial.</summary>
    public int HardwareGraceDays { get; set; } = 30;

    /// <summary>Outside the quiet hours, a subscription within a month of its end is polled this often.</summary>
    public int RenewalCheckMinutes { get; set; } = 60;

    /// <summary>After a refusal, wait at least this long before asking again.</summary>
    public int RenewalRetryMinutes { get; set; } = 60;

    /// <summary>Quiet hours during which renewal is not polled.</summary>
    public int RenewalQuietHours { get; set; } = 6;

    /// <summary>How often the client refreshes the projection, in seconds.</summary>
    public int RefreshIntervalSeconds { get; set; } = 60;

    /// <summary>Where a person finds what their subscription actually includes.</summary>
    public string PortalUrl { get; set; } = "https://account.portal.example/";

    /// <summary>Whether a subscription's renewal is fetched online.</summary>
    public bool OnlineRenewal { get; set; } = true;
}
