/*
 * Integration tests for backups against a running server. BackupFixture brings up a local object
 * store on a free port before the server and points the server's off-site backup settings at its
 * bound address. AdminRestoreAsync runs the program's own `admin restore` command in-process into
 * a new database and then drops the databases that share its name, except a successful target. The
 * tests take, check, upload and restore backups through the HTTP API, and DailyBackupFixture seeds
 * an unfinished daily run so its test can wait for the scheduler to redo it.
 */
using System.Net.Http.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using Solretor.Api.Hosting;
using Solretor.Api.Modules.Backup;
using Solretor.Api.Shared;
using Solretor.Contracts;
using Solretor.StandIns;

namespace Solretor.Tests.Server;

/// <summary>A server whose off-site copy goes to the object store stand-in.</summary>
public class BackupFixture : ServerFixture
{
    /// <summary>
    /// Root folder the object store writes into; the tests read uploaded copies back from it under
    /// the bucket name.
    /// </summary>
    public string Objects { get; } = Directory.CreateTempSubdirectory("solretor-s3").FullName;
    public WebApplication Store { get; }

    /// <summary>
    /// Port 0 lets the operating system pick a free port, so the real address is known only once
    /// the store has started.
    /// </summary>
    public BackupFixture() => Store = ObjectStore.Create("http://127.0.0.1:0", Objects);

    /// <summary>
    /// MinMinutesBetweenRuns=0 lets several backups run back to back within one shared fixture
    /// without being held back.
    /// </summary>
    protected override IEnumerable<string> Settings =>
    [
        $"Solretor:Backup:Remote:Endpoint={Store.Urls.First()}", "Solretor:Backup:Remote:Bucket=copias",
        "Solretor:Backup:Remote:AccessKey=teste", "Solretor:Backup:Remote:SecretKey=segredo-de-teste",
        "Solretor:Backup:MinMinutesBetweenRuns=0",
    ];

    public override async Task InitializeAsync()
    {
        // The store is started first, so it is listening on its bound address before the server
        // under test is brought up.
        await Store.StartAsync();
        await base.InitializeAsync();
    }

    public override async Task DisposeAsync()
    {
        // Teardown runs in reverse order: the server goes first, and the store it uploads to goes
        // after it.
        await base.DisposeAsync();
        await Store.DisposeAsync();
    }

    /// <summary><c>admin restore</c> as the program runs it, into a new database of its own.</summary>
    public async Task<(int Exit, string Database)> AdminRestoreAsync(string dataDirectory, params string[] arguments)
    {
        // Same server, user and credentials as the app's data source; only the database name
        // changes, to "solretor_r" plus the first 12 hex digits of a new GUID.
        var connection = new NpgsqlConnectionStringBuilder(App.Services.GetRequiredService<NpgsqlDataSource>().ConnectionString)
            { Database = "solretor_r" + Guid.NewGuid().ToString("N")[..12] };
        await Sql(connection, "postgres", $"create database {connection.Database}");
        var exit = -1;
        try
        {
            // The program's entry point runs in this process, with the connection string and data
            // directory given as command-line overrides ahead of the caller's arguments.
            exit = await Api.Program.Main(["admin", "restore", $"--ConnectionStrings:Mesa={connection}",
                $"--Solretor:DataDirectory={dataDirectory}", .. arguments]);
            return (exit, connection.Database!);
        }
        finally
        {
            // Pooling is off, so this admin connection is really closed when disposed instead of
            // being kept in a pool.
            await using var admin = new NpgsqlConnection(new NpgsqlConnectionStringBuilder(connection.ConnectionString) { Database = "postgres", Pooling = false }.ConnectionString);
            await admin.OpenAsync();
            // A prefix match finds the created database and any other whose name begins with it.
            await using var names = new NpgsqlCommand("select datname from pg_database where datname like @name || '%'", admin);
            names.Parameters.AddWithValue("name", connection.Database!);
            var databases = new List<string>();
            await using (var reader = await names.ExecuteReaderAsync())
                while (await reader.ReadAsync()) databases.Add(reader.GetString(0));
            // A restored one stays for the test to read; the one it replaced, or a failed one, goes.
            foreach (var name in databases.Where(d => exit != 0 || d != connection.Database))
                await new NpgsqlCommand($"drop database \"{name}\" with (force)", admin).ExecuteNonQueryAsync();
        }
    }

    /// <summary>
    /// Opens an unpooled connection to the named database on the same server and returns the first
    /// column of the first row, or null.
    /// </summary>
    public static async Task<object?> Sql(NpgsqlConnectionStringBuilder connection, string database, string sql)
    {
        await using var open = new NpgsqlConnection(new NpgsqlConnectionStringBuilder(connection.ConnectionString) { Database = database, Pooling = false }.ConnectionString);
        await open.OpenAsync();
        return await new NpgsqlCommand(sql, open).ExecuteScalarAsync();
    }

    /// <summary>
    /// Reads from a restored database and, unless told otherwise, drops it afterwards so it does
    /// not outlive the test.
    /// </summary>
    public async Task<object?> InAsync(string database, string sql, bool drop = true)
    {
        var connection = new NpgsqlConnectionStringBuilder(App.Services.GetRequiredService<NpgsqlDataSource>().ConnectionString);
        var result = await Sql(connection, database, sql);
        if (drop) await Sql(connection, "postgres", $"drop database {database} with (force)");
        return result;
    }
}

public class BackupTests(BackupFixture server) : IClassFixture<BackupFixture>
{
    [Fact]
    public async Task A_recovery_key_opens_this_installations_backup_on_a_machine_without_its_keys()
    {
        var owner = await server.SignInAsync();
        var security = (await owner.GetFromJsonAsync<SecurityStatusResponse>("api/v1/security"))!;
        Assert.True(security.HasRecoveryKey);
        Assert.Contains(security.DiskEncryption, DiskEncryptionStates.All);
        var issued = await Post<RecoveryKeyResponse>(owner, "api/v1/security/recovery-key");
        Assert.Equal(security.DataKeyId, issued.DataKeyId);
        var run = await Post<BackupRunResponse>(owner, "api/v1/backups");

        var elsewhere = Directory.CreateTempSubdirectory("solretor-outra").FullName;
        // The restore runs in a fresh data directory that holds no installation keys, and the key
        // is lowercased, so success depends on the recovery key alone, in either case.
        var (exit, database) = await server.AdminRestoreAsync(elsewhere, "--file", File(run), "--recovery-key", issued.RecoveryKey.ToLowerInvariant(), "--yes");
        Assert.Equal(0, exit);
        Assert.Equal(1L, await server.InAsync(database, "select count(*) from organization"));
        // Keys loaded from the new directory carry the original key id, so the restore left this
        // installation's data key there.
        Assert.Equal(security.DataKeyId, new InstallationKeys(new ServerPaths(new SolretorOptions { DataDirectory = elsewhere })).KeyId);
    }

    [Fact]
    public async Task A_backup_is_taken_now_checked_by_a_restore_copied_off_site_and_restored_by_the_admin_command()
    {
        var owner = await server.SignInAsync();
        var run = await Post<BackupRunResponse>(owner, "api/v1/backups");
        Assert.Null(run.Error);
        Assert.True(run.RowCount > 0);
        var security = (await owner.GetFromJsonAsync<SecurityStatusResponse>("api/v1/security"))!;
        // The backup file's header records the id of the data key that encrypted it.
        Assert.Equal(security.DataKeyId, (await BackupCrypto.ReadHeaderAsync(File(run), default)).KeyId);

        var check = await Post<BackupCheckResponse>(owner, "api/v1/backups/checks");
        Assert.True(check.Succeeded, check.Error);
        Assert.Equal((run.FileName, run.RowCount), (check.FileName, check.RowCount));
        var remote = await Post<RemoteBackupStatus>(owner, "api/v1/backups/remote-sync");
        Assert.Null(remote.LastError);
        var info = (await server.Client.GetFromJsonAsync<ServerInfoResponse>("api/v1/server/info"))!;
        // The off-site copy sits at bucket/solretor/installation id/file name and must match the
        // local file byte for byte.
        Assert.Equal(System.IO.File.ReadAllBytes(File(run)),
            System.IO.File.ReadAllBytes(Path.Combine(server.Objects, "copias", "solretor", info.InstallationId.ToString(), run.FileName!)));

        var status = (await owner.GetFromJsonAsync<BackupStatusResponse>("api/v1/backups"))!;
        Assert.NotNull(status.LastSuccessAt);
        Assert.Contains(status.Runs, r => r.Id == run.Id && r.FileName == run.FileName);
        Assert.Equal((true, check.FileName), (status.LastCheck!.Succeeded, status.LastCheck.FileName));
        Assert.NotNull(status.Remote!.LastUploadAt);

        // Restoring with the server's own data directory needs no recovery key.
        var (exit, database) = await server.AdminRestoreAsync(server.DataDirectory, "--file", File(run), "--yes");
        Assert.Equal(0, exit);
        Assert.Equal(1L, await server.InAsync(database, "select count(*) from organization"));
    }

    [Fact]
    public async Task Closing_the_cash_asks_the_scheduler_for_a_backup()
    {
        var owner = await server.SignInAsync();
        var register = (await owner.GetFromJsonAsync<List<CashRegisterResponse>>("api/v1/cash/registers"))!.Single();
        var session = await Post<CashSessionResponse>(owner, "api/v1/cash/sessions", new OpenCashSessionRequest(register.Id, 0));
        await Post<CashSessionResponse>(owner, $"api/v1/cash/sessions/{session.Id}/close", new CloseCashSessionRequest(0));

        // Closing a cash session only asks the scheduler, so the test polls up to 60 times at 500
        // ms, about 30 seconds, for a finished run with the closing reason.
        for (var wait = 0; wait < 60; wait++)
        {
            var status = (await owner.GetFromJsonAsync<BackupStatusResponse>("api/v1/backups"))!;
            if (status.Runs.FirstOrDefault(r => r.Reason == "fechamento-caixa") is { FinishedAt: not null } closing)
            {
                Assert.Null(closing.Error);
                return;
            }
            await Task.Delay(500);
        }
        Assert.Fail("O agendador não fez o backup do fechamento do caixa.");
    }

    [Fact]
    public async Task A_damaged_backup_fails_its_check_and_a_restore_needs_yes_and_a_key_that_opens_it()
    {
        var owner = await server.SignInAsync();
        var run = await Post<BackupRunResponse>(owner, "api/v1/backups");
        // The tampered copy sits next to the real backup, and the check that follows is expected
        // to report this file.
        var damaged = Path.Combine(Path.GetDirectoryName(File(run))!, "solretor-20000101-000000-danificado.mbk");
        var bytes = System.IO.File.ReadAllBytes(File(run));
        // Flips every bit of the byte 40 positions from the end, so the check must report the file
        // as altered.
        bytes[^40] ^= 0xFF;
        System.IO.File.WriteAllBytes(damaged, bytes);
        try
        {
            var check = await Post<BackupCheckResponse>(owner, "api/v1/backups/checks");
            Assert.Equal((false, Path.GetFileName(damaged)), (check.Succeeded, check.FileName));
            Assert.Contains("alterado", check.Error);
        }
        finally
        {
            System.IO.File.Delete(damaged);
        }

        // Without --yes the restore stops with exit code 2.
        Assert.Equal(2, (await server.AdminRestoreAsync(server.DataDirectory, "--file", File(run))).Exit);
        var elsewhere = Directory.CreateTempSubdirectory("solretor-outra").FullName;
        var error = new StringWriter();
        var console = Console.Error;
        // Standard error is captured so the restore messages can be asserted; it is put back in
        // the finally block even if an assertion fails.
        Console.SetError(error);
        try
        {
            // The other directory holds no keys, so without a recovery key the restore fails with
            // exit code 1, and a key that does not match fails the same way.
            Assert.Equal(1, (await server.AdminRestoreAsync(elsewhere, "--file", File(run), "--yes")).Exit);
            Assert.Equal(1, (await server.AdminRestoreAsync(elsewhere, "--file", File(run), "--recovery-key", "AAAA-BBBB-CCCC-DDDD-EEEE-FFFF-GGGG-HHHH", "--yes")).Exit);
        }
        finally
        {
            Console.SetError(console);
        }
        Assert.StartsWith("Este backup é de outra instalação", error.ToString());
        Assert.Contains("A chave de recuperação informada não abre este backup.", error.ToString());
    }

    /// <summary>
    /// Local backup files are written under the data directory's "backups" folder.
    /// </summary>
    private string File(BackupRunResponse run) => Path.Combine(server.DataDirectory, "backups", run.FileName!);

    /// <summary>
    /// Posts with no body or with a JSON body, and on failure puts the response text in the
    /// assertion message.
    /// </summary>
    private static async Task<T> Post<T>(HttpClient client, string path, object? body = null)
    {
        var response = body is null ? await client.PostAsync(path, null) : await client.PostAsJsonAsync(path, body);
        Assert.True(response.IsSuccessStatusCode, await response.Content.ReadAsStringAsync());
        return (await response.Content.ReadFromJsonAsync<T>())!;
    }
}

/// <summary>A server whose daily backup is due at any hour, and whose run of today was cut off by a crash.</summary>
public class DailyBackupFixture : ServerFixture
{
    /// <summary>
    /// DailyHour=0 makes the daily backup due whenever the test runs.
    /// </summary>
    protected override IEnumerable<string> Settings => ["Solretor:Backup:DailyHour=0"];

    public override async Task InitializeAsync()
    {
        await base.InitializeAsync();
        // What a run leaves when the process stops during it: the row written before any work.
        await using var connection = await App.Services.GetRequiredService<NpgsqlDataSource>().OpenConnectionAsync();
        // The row has a reason and a start time but no finish time and no file.
        await new NpgsqlCommand("insert into backup_run (id, reason, started_at) values (gen_random_uuid(), 'diario', now())", connection).ExecuteNonQueryAsync();
    }
}

public class DailyBackupTests(DailyBackupFixture server) : IClassFixture<DailyBackupFixture>
{
    [Fact]
    public async Task A_daily_backup_cut_off_by_a_crash_is_taken_again_the_same_day()
    {
        // Waits up to 180 polls of 500 ms, about 90 seconds, to cover at least one scheduler pass.
        var owner = await server.SignInAsync();
        // The scheduler looks once a minute.
        for (var wait = 0; wait < 180; wait++)
        {
            var status = (await owner.GetFromJsonAsync<BackupStatusResponse>("api/v1/backups"))!;
            // A daily run with a file name can only be a new, finished run, because the seeded row
            // has none.
            if (status.Runs.Any(r => r.Reason == "diario" && r.FileName is not null)) return;
            await Task.Delay(500);
        }
        Assert.Fail("O backup diário que não terminou não foi refeito.");
    }
}
