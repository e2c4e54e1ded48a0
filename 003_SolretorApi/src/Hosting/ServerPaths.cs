namespace Solretor.Api.Hosting;

/// <summary>
/// Where the server keeps what must survive a restart or an update: the data directory from
/// <see cref="SolretorOptions.DataDirectory"/> (the supervisor hands it to the child as
/// <c>Solretor__DataDirectory</c>), with the backups and logs beneath it. Version folders come and
/// go; nothing here lives inside one.
/// </summary>
public sealed class ServerPaths
{
    public ServerPaths(SolretorOptions options)
    {
        DataDirectory = Path.GetFullPath(string.IsNullOrWhiteSpace(options.DataDirectory)
            ? DefaultDataDirectory()
            : options.DataDirectory);
        BackupDirectory = Path.Combine(DataDirectory, "backups");
        LogDirectory = Path.Combine(DataDirectory, "logs");
    }

    public string DataDirectory { get; }

    public string BackupDirectory { get; }

    public string LogDirectory { get; }

    /// <summary>Creates the folders that are missing; existing ones are left as they are.</summary>
    public void EnsureCreated()
    {
        Directory.CreateDirectory(DataDirectory);
        Directory.CreateDirectory(BackupDirectory);
        Directory.CreateDirectory(LogDirectory);
    }

    /// <summary>
    /// The machine-wide place of a service's data: ProgramData on Windows, /var/lib elsewhere —
    /// never the user profile, since the server runs as a service account.
    /// </summary>
    private static string DefaultDataDirectory() => OperatingSystem.IsWindows()
        ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Solretor")
        : "/var/lib/solretor";
}
