/*
 * Runs the server the way an install does, under its supervisor process, and checks the update
 * cycle end to end. The first test copies the built server into a temporary install tree and gives
 * it its own PostgreSQL database and free port. It then sets the server up, applies a signed
 * package, waits through the restart, lets a desktop till update itself, and stops the supervisor
 * with SIGTERM. The second runs the supervisor in-process against shell scripts written at the
 * executable paths, so a new version that fails to start forces a database restore and a return to
 * the old one.
 */
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using Microsoft.Extensions.Logging.Abstractions;
using Npgsql;
using Solretor.Api.Hosting;
using Solretor.Api.Modules.Updates;
using Solretor.Contracts;
using Solretor.Desktop.ViewModels;
using Solretor.Tests.Desktop;

namespace Solretor.Tests.Server;

public class SupervisorTests
{
    [Fact]
    public async Task The_supervisor_runs_the_server_as_its_child_restarts_it_on_an_applied_update_that_tills_are_offered_and_stops_it_through_stdin()
    {
        // The install layout the supervisor expects: <root>/servidor/Solretor.Api, here the built server.
        var repository = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(repository, "Solretor.slnx"))) repository = Path.GetDirectoryName(repository)!;
        // The configuration folder name, such as Debug, is taken from the test's own output path,
        // so the server is copied from the build matching this run.
        var built = Path.Combine(repository, "003_SolretorApi", "bin", new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name, "net10.0");
        var root = Directory.CreateTempSubdirectory("solretor-instalacao").FullName;
        var data = Directory.CreateTempSubdirectory("solretor-dados").FullName;
        Directory.CreateDirectory(Path.Combine(root, "servidor"));
        // Copies only the top-level files of the build output, into the servidor folder under the
        // install root.
        foreach (var file in Directory.EnumerateFiles(built))
            File.Copy(file, Path.Combine(root, "servidor", Path.GetFileName(file)));

        // Pooling is off, so each admin statement's connection is closed when it ends rather than
        // kept open in a pool.
        var admin = new NpgsqlConnectionStringBuilder(Environment.GetEnvironmentVariable("ConnectionStrings__Mesa")
            ?? "Host=127.0.0.1;Port=55432;Username=postgres;Database=postgres") { Pooling = false };
        // A fresh database per run, named with 12 hex characters of a new GUID, so runs never
        // share data; the finally block drops it.
        var database = new NpgsqlConnectionStringBuilder(admin.ConnectionString) { Database = "solretor_s" + Guid.NewGuid().ToString("N")[..12] };
        await Sql(admin, $"create database {database.Database}");
        // Binding port 0 lets the OS pick a free port; the listener is stopped at once so the
        // server can take that port.
        var listener = new TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        var address = $"http://127.0.0.1:{((System.Net.IPEndPoint)listener.LocalEndpoint).Port}/";
        listener.Stop();

        var start = new ProcessStartInfo(Supervision.Executable(root)) { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        // The trust settings are configuration keys, so each gets a leading "--" to pass as a
        // command-line switch.
        foreach (var argument in (string[])["supervisor", "--urls=" + address, "--Solretor:Tls:Enabled=false", .. ReleasePackages.Trust(data).Select(s => "--" + s)])
            start.ArgumentList.Add(argument);
        start.Environment["ConnectionStrings__Mesa"] = database.ConnectionString;
        start.Environment["Solretor__DataDirectory"] = data;
        start.Environment["Serilog__MinimumLevel__Default"] = "Warning";
        using var supervisor = Process.Start(start)!;
        // Both stdout and stderr are collected so that a timeout or a failed stop can report
        // everything the processes printed.
        var output = new System.Collections.Concurrent.ConcurrentQueue<string>();
        supervisor.OutputDataReceived += (_, line) => output.Enqueue(line.Data ?? "");
        supervisor.ErrorDataReceived += (_, line) => output.Enqueue(line.Data ?? "");
        supervisor.BeginOutputReadLine();
        supervisor.BeginErrorReadLine();
        using var http = new HttpClient { BaseAddress = new Uri(address) };
        try
        {
            // Waits up to about two minutes for the server to answer; refused connections count as
            // not ready yet.
            await Until(async () => (await http.GetAsync("api/v1/server/info")).IsSuccessStatusCode, output);
            // The one-time setup code is read from the file the server writes in its data
            // directory.
            var code = (await File.ReadAllTextAsync(Path.Combine(data, "setup-code.txt"))).Trim();
            (await http.PostAsJsonAsync("api/v1/setup", new InitialSetupRequest(code, "Bar do Porto", "Matriz", "Dona Rosa", "dona", "senha-forte-1"))).EnsureSuccessStatusCode();
            var login = await (await http.PostAsJsonAsync("api/v1/auth/login", new LoginRequest("dona", "senha-forte-1", null, Guid.NewGuid(), "DESKTOP", "Caixa")))
                .Content.ReadFromJsonAsync<LoginResponse>();
            // Every later request carries the bearer token from this login.
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", login!.Token);
            // Under the supervisor the server reports itself as supervised, which applying an
            // update requires.
            Assert.True((await http.GetFromJsonAsync<UpdateStatusResponse>("api/v1/updates"))!.Supervised);

            // The package is built from a copy of the running server, so the supervisor can
            // actually start the staged version after apply.
            var release = ReleasePackages.Folder(Path.Combine(root, "servidor"));
            (await http.PostAsync("api/v1/updates/packages", ReleasePackages.Zip(release, "1.0.1"))).EnsureSuccessStatusCode();
            (await http.PostAsync("api/v1/updates/1.0.1/apply", null)).EnsureSuccessStatusCode();

            // The server exits with 75; the supervisor starts the staged version, which confirms it.
            UpdateStatusResponse? status = null;
            // While the server restarts, TryGet returns null on connection errors, so polling goes
            // on until the restarted server reports a last result.
            await Until(async () => (status = await TryGet(http))?.LastResult is not null, output);
            Assert.Equal((true, "Atualizado de 1.0.0 para 1.0.1."), (status!.LastResult!.Succeeded, status.LastResult.Message));
            Assert.Null(status.Pending);
            Assert.Equal("1.0.1", status.Desktop!.Version);
            // The desktop build served after the update is byte for byte the one in the package.
            Assert.Equal(await File.ReadAllBytesAsync(Path.Combine(release, "caixa", "Solretor.Desktop")),
                await http.GetByteArrayAsync("api/v1/updates/desktop/file"));

            // D3: a till one version behind is offered the new desktop on its login screen, and installs it over itself.
            var desk = Path.Combine(data, "Solretor.Desktop");
            // The till's installed desktop file starts with known, different contents, so the
            // update can be seen replacing it.
            await File.WriteAllTextAsync(desk, "caixa de antes");
            await using (var till = new Till(installedAt: desk))
            {
                // The till connects to the supervised server and saves the connection, which moves
                // it to the login screen.
                var connection = till.Window.ShowConnection(address);
                await connection.TestConnectionCommand.ExecuteAsync(null);
                connection.SaveAndContinueCommand.Execute(null);
                var screen = Assert.IsType<LoginViewModel>(till.Window.CurrentScreen);
                await screen.LoadAsync();
                Assert.Equal("Nova versão do caixa no servidor: 1.0.1 (esta é 1.0.0).", screen.DesktopUpdateText);
                await screen.UpdateDesktopCommand.ExecuteAsync(null);
                // The error text is the assertion message, so a failed desktop update shows why.
                Assert.True(screen.DesktopUpdateError is null, screen.DesktopUpdateError);
                Assert.Equal(await File.ReadAllBytesAsync(Path.Combine(release, "caixa", "Solretor.Desktop")), await File.ReadAllBytesAsync(desk));
            }

            // A service stop: the supervisor closes the child's stdin and the child ends on its own.
            Process.Start("kill", ["-TERM", supervisor.Id.ToString()])!.WaitForExit();
            // SIGTERM goes to the supervisor, not the child; up to 50 seconds are allowed for both
            // to end, and exit code 0 marks a clean stop.
            Assert.True(supervisor.WaitForExit(TimeSpan.FromSeconds(50)), string.Join('\n', output));
            Assert.Equal(0, supervisor.ExitCode);
            // Nothing is listening any more, so the request fails to connect.
            await Assert.ThrowsAsync<HttpRequestException>(() => http.GetAsync("api/v1/server/info"));
        }
        finally
        {
            // Kills the supervisor and the server under it only if a failure left them running;
            // the database is dropped either way.
            if (!supervisor.HasExited) supervisor.Kill(entireProcessTree: true);
            await Sql(admin, $"drop database if exists {database.Database} with (force)");
        }
    }

    [Fact]
    public async Task An_update_that_does_not_start_is_rolled_back_by_the_admin_restore_of_the_version_before()
    {
        var root = Directory.CreateTempSubdirectory("solretor-instalacao").FullName;
        var data = Directory.CreateTempSubdirectory("solretor-dados").FullName;
        // Each run of the root script appends its arguments, and "fim" once its stdin closes, so
        // this file records the supervisor's calls in order.
        var calls = Path.Combine(root, "chamadas.txt");
        // The root script exits 0 on admin calls; otherwise it prints SOLRETOR-READY and blocks
        // reading stdin until stdin is closed.
        Script(Supervision.Executable(root), $"""
            echo "$@" >> '{calls}'
            [ "$1" = admin ] && exit 0
            echo SOLRETOR-READY
            while read linha; do :; done
            echo fim >> '{calls}'
            """);
        var target = Path.Combine(data, "atualizacoes", "9.9.9");
        // The staged 9.9.9 executable exits with code 3 as soon as it starts.
        Script(Supervision.Executable(target), "exit 3");
        var store = new UpdateStateStore(data);
        // A pending update from 1.0.0 to 9.9.9 with its pre-update backup file, so the supervisor
        // starts the new version first.
        store.Save(UpdateState.Empty with
        {
            Pending = new PendingUpdate(new("9.9.9", target), new("1.0.0", null), "/dados/backups/antes.mbk", DateTimeOffset.UtcNow, 0),
        });

        using var stop = new CancellationTokenSource();
        // Runs in-process, with a cancellation token in place of a service stop; the last setting
        // lists the arguments handed to the server.
        var running = new Supervisor(new SupervisorSettings(root, "1.0.0", data, TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(20), ["--urls=x"]),
            NullLogger.Instance).RunAsync(stop.Token);
        // Two lines mean the restore has run and 1.0.0 has been started with its arguments; the
        // empty queue leaves nothing to print on timeout.
        await Until(() => Task.FromResult(File.Exists(calls) && File.ReadAllLines(calls).Length == 2), new());
        // Cancelling stops the supervisor, which closes the child's stdin, so the script appends
        // fim and exits.
        stop.Cancel();
        await running.WaitAsync(TimeSpan.FromSeconds(15));

        // The 9.9.9 script never writes to the calls file, so only the restore, the restart of
        // 1.0.0 and its end appear.
        Assert.Equal(["admin restore --file /dados/backups/antes.mbk --yes", "--urls=x", "fim"], File.ReadAllLines(calls));
        var state = store.Load();
        // The failed attempt clears the pending update and records a failed result for 9.9.9.
        Assert.Null(state.Pending);
        Assert.Equal((false, "9.9.9"), (state.LastResult!.Succeeded, state.LastResult.Version));
        Assert.Equal("A versão 9.9.9 parou ao iniciar (código 3); o servidor voltou para a 1.0.0 e o banco voltou ao backup de antes da atualização.",
            state.LastResult.Message);
    }

    private static void Script(string path, string body)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The shebang makes /bin/sh run the body; on Unix the owner read, write and execute bits
        // let the supervisor start the file.
        File.WriteAllText(path, "#!/bin/sh\n" + body + "\n");
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }

    private static async Task<UpdateStatusResponse?> TryGet(HttpClient http)
    {
        // GetFromJsonAsync throws HttpRequestException on connection failures and on error
        // statuses; both yield null so the caller keeps polling.
        try { return await http.GetFromJsonAsync<UpdateStatusResponse>("api/v1/updates"); }
        catch (HttpRequestException) { return null; }
    }

    private static async Task Until(Func<Task<bool>> done, System.Collections.Concurrent.ConcurrentQueue<string> output)
    {
        // At most 240 tries, 500 ms apart: about two minutes plus the time each check takes.
        for (var wait = 0; wait < 240; wait++)
        {
            // Connection errors while the server starts or restarts count as not done yet.
            try { if (await done()) return; }
            catch (HttpRequestException) { }
            await Task.Delay(500);
        }
        // On timeout, the failure message carries all captured output.
        Assert.Fail("Tempo esgotado.\n" + string.Join('\n', output));
    }

    private static async Task Sql(NpgsqlConnectionStringBuilder admin, string sql)
    {
        await using var connection = new NpgsqlConnection(admin.ConnectionString);
        await connection.OpenAsync();
        // Each statement runs on a fresh connection, as a plain command with no result read.
        await new NpgsqlCommand(sql, connection).ExecuteNonQueryAsync();
    }
}
