/*
 * Runs a bundled PostgreSQL server as a child process and hands back a connection string for it.
 * StartIfEnabled builds an instance only when embedded mode is on, then Start runs in a fixed
 * order. First it checks for the binaries and refuses to run as root, then EnsureCluster
 * initialises the cluster once and returns its password. Next it starts the server unless pg_ctl
 * reports it already running, and finally EnsureDatabase creates the target database.
 * ConnectionString is filled only after all of these succeed. Every external tool goes through
 * Run, and Stop shuts down only a server this instance started.
 */
using Npgsql;
using System.Diagnostics;
using System.Text;

namespace Solretor.Api.Hosting;

/// <summary>Runs a PostgreSQL instance bundled with the server as a subprocess. The cluster lives in pgsql under the data directory.</summary>
public sealed class EmbeddedPostgres
{
    /// <summary>
    /// Default limit for each tool run; pg_ctl start adds this to its own 120 s wait, giving it 210
    /// s in total.
    /// </summary>
    private static readonly TimeSpan CommandTimeout = TimeSpan.FromSeconds(90);

    private readonly EmbeddedDatabaseOptions options;
    private readonly string binDirectory;
    private readonly string clusterDirectory;
    private readonly string passwordFile;
    private readonly string logFile;
    private readonly Action<string> log;

    public string ConnectionString { get; private set; } = "";
    /// <summary>
    /// True only when pg_ctl start ran here, so a server found already running is not stopped by
    /// Stop.
    /// </summary>
    public bool StartedHere { get; private set; }

    private EmbeddedPostgres(EmbeddedDatabaseOptions options, ServerPaths paths, Action<string> log)
    {
        this.options = options;
        this.log = log;
        binDirectory = options.BinDirectory ?? Path.Combine(AppContext.BaseDirectory, "pgsql", "bin");
        var root = options.DataDirectory ?? Path.Combine(paths.DataDirectory, "pgsql");
        // The password file sits in the parent of the cluster directory, not inside it, so the
        // directory initdb receives holds no extra files.
        clusterDirectory = Path.Combine(root, "data");
        passwordFile = Path.Combine(root, "password");
        logFile = Path.Combine(paths.LogDirectory, "postgresql.log");
    }

    /// <summary>Starts the database when the embedded mode is enabled. Null outside that mode.</summary>
    public static EmbeddedPostgres? StartIfEnabled(SolretorOptions options, ServerPaths paths, Action<string> log)
    {
        if (!options.EmbeddedDatabase.Enabled) return null;
        var database = new EmbeddedPostgres(options.EmbeddedDatabase, paths, log);
        database.Start();
        return database;
    }

    private void Start()
    {
        if (!File.Exists(Tool("pg_ctl")))
            throw new InvalidOperationException($"PostgreSQL embutido não encontrado em {binDirectory}. Reinstale o Solretor ou ajuste Solretor:EmbeddedDatabase:BinDirectory.");

        // PostgreSQL itself refuses to start as root, so this fails early with a clearer message.
        if (!OperatingSystem.IsWindows() && Environment.UserName == "root")
            throw new InvalidOperationException("O PostgreSQL embutido não roda como root. Rode o serviço do Solretor com o usuário dele (solretor).");

        // The cluster has to exist before pg_ctl status or start can use it, and the returned
        // password is needed for the connection below.
        var password = EnsureCluster();
        // pg_ctl status exits with 0 only for a running server; other codes are expected here,
        // hence allowFailure.
        var running = Run("pg_ctl", ["status", "-D", clusterDirectory], allowFailure: true) == 0;
        if (!running)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(logFile)!);
            // The -w and -t 120 flags wait up to 120 s for startup, and -o passes the port and
            // binds the server to the loopback address only.
            Run("pg_ctl", ["start", "-D", clusterDirectory, "-l", logFile, "-w", "-t", "120",
                "-o", $"-p {options.Port} -c listen_addresses=127.0.0.1"], TimeSpan.FromSeconds(120) + CommandTimeout);
            StartedHere = true;
            log($"PostgreSQL embutido iniciado em 127.0.0.1:{options.Port}");
        }

        var target = new NpgsqlConnectionStringBuilder
        {
            Host = "127.0.0.1",
            Port = options.Port,
            Username = options.User,
            Password = password,
            Database = options.Database
        };
        EnsureDatabase(target);
        ConnectionString = target.ConnectionString;
    }

    private string EnsureCluster()
    {
        var marker = Path.Combine(clusterDirectory, "PG_VERSION");
        // PG_VERSION exists only in an initialised cluster; the password was fixed at initdb time,
        // so it is read back rather than regenerated.
        if (File.Exists(marker)) return File.ReadAllText(passwordFile).Trim();

        Directory.CreateDirectory(Path.GetDirectoryName(passwordFile)!);

        // On a volume that is not encrypted, the folder of the embedded data is encrypted with EFS.
        if (OperatingSystem.IsWindows() &&
            Modules.Security.DiskEncryption.Detect(clusterDirectory).State != "ENCRYPTED" &&
            Modules.Security.DiskEncryption.TryApplyEfs(Path.GetDirectoryName(passwordFile)!))
            log("Pasta do PostgreSQL embutido cifrada com EFS");

        // 24 random bytes become a 48-character lowercase hex password.
        var password = Convert.ToHexStringLower(System.Security.Cryptography.RandomNumberGenerator.GetBytes(24));
        File.WriteAllText(passwordFile, password);
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(passwordFile, UnixFileMode.UserRead | UnixFileMode.UserWrite);

        // Sets the superuser password from the file and requires SCRAM password authentication for
        // both TCP and local socket connections.
        Run("initdb",
        [
            "-D", clusterDirectory,
            "-U", options.User,
            "--pwfile=" + passwordFile,
            "-E", "UTF8",
            "--locale=C",
            "--locale-provider=icu",
            "--icu-locale=pt-BR",
            "--auth-host=scram-sha-256",
            "--auth-local=scram-sha-256"
        ]);
        log($"PostgreSQL embutido criado em {clusterDirectory}");
        return password;
    }

    private void EnsureDatabase(NpgsqlConnectionStringBuilder target)
    {
        // Connects to the always-present postgres database because the target may not exist yet;
        // pooling is off so this admin connection really closes.
        var admin = new NpgsqlConnectionStringBuilder(target.ConnectionString) { Database = "postgres", Pooling = false };
        using var connection = new NpgsqlConnection(admin.ConnectionString);
        connection.Open();

        using var exists = new NpgsqlCommand("select 1 from pg_database where datname = @name", connection);
        exists.Parameters.AddWithValue("name", target.Database);
        // ExecuteScalar returns null when no row matches, which means the database is missing.
        if (exists.ExecuteScalar() is not null) return;

        // CREATE DATABASE cannot take a parameter, so the name is quoted as an identifier with
        // embedded double quotes doubled.
        using var create = new NpgsqlCommand($"create database \"{target.Database?.Replace("\"", "\"\"")}\"", connection);
        create.ExecuteNonQuery();
        log($"Banco {target.Database} criado no PostgreSQL embutido");
    }

    public void Stop()
    {
        // Stop does nothing unless this instance started the server, and resetting the flag makes
        // repeated calls harmless.
        if (!StartedHere) return;
        // Fast mode aborts open sessions; a failing stop is tolerated so shutdown continues.
        Run("pg_ctl", ["stop", "-D", clusterDirectory, "-m", "fast", "-w", "-t", "60"], allowFailure: true);
        StartedHere = false;
        log("PostgreSQL embutido parado");
    }
    private string Tool(string name) => Path.Combine(binDirectory, OperatingSystem.IsWindows() ? name + ".exe" : name);

    private int Run(string tool, IReadOnlyList<string> arguments, bool allowFailure = false) =>
        Run(tool, arguments, CommandTimeout, allowFailure);

    private int Run(string tool, IReadOnlyList<string> arguments, TimeSpan timeout, bool allowFailure = false)
    {
        var start = new ProcessStartInfo(Tool(tool))
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        foreach (var argument in arguments) start.ArgumentList.Add(argument);

        // Arguments go through ArgumentList, so each one reaches the tool unsplit, with no manual
        // quoting.
        using var process = Process.Start(start) ?? throw new InvalidOperationException($"Não foi possível executar {tool}.");
        // Both streams are drained asynchronously before waiting, so a full pipe cannot block the
        // child.
        var stdout = process.StandardOutput.ReadToEndAsync();
        var stderr = process.StandardError.ReadToEndAsync();
        // A tool still running after its time limit (90 s unless the caller gives another) is killed
        // with its whole process tree, and the call throws whether or not allowFailure is set.
        if (!process.WaitForExit(timeout))
        {
            process.Kill(entireProcessTree: true);
            throw new InvalidOperationException($"{tool} não terminou em {timeout.TotalSeconds:0} s.");
        }

        // A non-zero exit throws only when allowFailure is false; otherwise the caller receives
        // the code.
        if (process.ExitCode != 0 && !allowFailure)
            throw new InvalidOperationException($"{tool} falhou (código {process.ExitCode}): {stderr.Result.Trim()} {stdout.Result.Trim()} Veja {logFile}.");

        return process.ExitCode;
    }
}
