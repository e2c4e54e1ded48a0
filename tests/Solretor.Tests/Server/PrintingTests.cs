/*
 * Exercises printing end to end: printer setup and validation, the print-job queue with its
 * failure and retry paths, print-agent pairing and revocation, an agent run as a separate process,
 * and pairing against a TLS server with a pinned certificate. LoopbackPrinter stands in for a
 * network printer by listening on a free loopback port and storing each connection's bytes as one
 * decoded page, so tests can wait for expected text. Its Closed value points at a port with no
 * listener, which makes jobs fail. JobAsync polls the job list by status until a job appears.
 * PairAsync runs the agent's pair command into a fresh temp directory and builds a job source from
 * the stored state.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text;
using Solretor.Contracts;
using Solretor.PrintAgent;
using Solretor.Printing;

namespace Solretor.Tests.Server;

public class PrintingTests(ServerFixture server) : IClassFixture<ServerFixture>
{
    [Fact]
    public async Task A20_the_server_prints_a_test_page_a_retried_job_and_a_sales_documents()
    {
        using var kitchen = new LoopbackPrinter();
        using var counter = new LoopbackPrinter();
        var owner = await server.SignInAsync();
        await owner.PutFor<OperationSettingsResponse>("units/current/operation", new OperationSettingsRequest(20, true, KitchenNotices.Both));
        var station = await owner.PostFor<ProductionStationResponse>("production-stations", new ProductionStationRequest("COZINHA", "Cozinha"));
        // The kitchen printer is bound to the station code; the counter printer below has no
        // station and starts on the closed port, so its first job fails.
        await owner.PostFor<PrinterResponse>("printers", new PrinterRequest("COZ", "Cozinha", station.Code, "THERMAL_80", kitchen.Connection));
        var printer = await owner.PostFor<PrinterResponse>("printers", new PrinterRequest("CX", "Caixa", null, "THERMAL_80", LoopbackPrinter.Closed));

        var test = await owner.PostFor<PrintJobResponse>($"printers/{printer.Id}/test");
        Assert.Equal(("TEST_PAGE", "PENDING"), (test.DocumentType, test.Status));
        // The test page fails on the closed port, and the job's error starts with the printer's
        // name.
        var failed = await JobAsync(owner, test.Id, "FAILED");
        Assert.StartsWith("Caixa: ", failed.LastError);
        await owner.PutFor<PrinterResponse>($"printers/{printer.Id}", new PrinterRequest("CX", "Caixa", null, "THERMAL_80", counter.Connection));
        // Once the printer points at the live counter listener, retrying puts the same job back to
        // PENDING; Attempts reaches 2 when it prints, counting the failed try.
        Assert.Equal("PENDING", (await owner.PostFor<PrintJobResponse>($"print-jobs/{test.Id}/retry")).Status);
        Assert.Equal(2, (await JobAsync(owner, test.Id, "PRINTED")).Attempts);
        await counter.WaitForAsync("PÁGINA DE TESTE");

        // Opening a cash session, selling through the station and closing the session yields the
        // kitchen order plus the counter's bill check, receipt and closing documents.
        var cash = await SaleFlow.OpenCashAsync(owner);
        await SaleFlow.SellAsync(owner, 4_200, station.Code);
        await owner.PostFor<CashSessionResponse>($"cash/sessions/{cash.Id}/close", new CloseCashSessionRequest(4_200));
        Assert.Contains("Moqueca", await kitchen.WaitForAsync("PEDIDO "));
        foreach (var title in new[] { "CONFERÊNCIA DE CONTA", "RECIBO", "FECHAMENTO DE CAIXA" })
            await counter.WaitForAsync(title);
        // The receipt goes only to the counter printer and not to the station's printer.
        Assert.DoesNotContain(kitchen.Pages, p => p.Contains("RECIBO"));
    }

    [Fact]
    public async Task Only_failed_jobs_go_back_to_the_queue()
    {
        var owner = await server.SignInAsync();
        var broken = await owner.PostFor<PrinterResponse>("printers", new PrinterRequest("QB", "Quebrada", "QUEBRADA", "THERMAL_58", LoopbackPrinter.Closed));
        var job = await owner.PostFor<PrintJobResponse>($"printers/{broken.Id}/test");
        await JobAsync(owner, job.Id, "FAILED");
        // The printer is deactivated after the failure, yet its failed job is still picked up by
        // the bulk retry.
        await owner.PutFor<PrinterResponse>($"printers/{broken.Id}", new PrinterRequest("QB", "Quebrada", "QUEBRADA", Active: false));

        // Exactly one failed job is expected, and it is this one.
        Assert.Equal(1, (await owner.PostFor<PrintRetryResponse>("print-jobs/retry-failed")).Retried);
        // Once the job is requeued it is no longer FAILED, so retrying it on its own is a
        // conflict.
        Assert.Equal("print_job_not_failed", (await owner.PostAsync($"api/v1/print-jobs/{job.Id}/retry", null).RefusedWith(HttpStatusCode.Conflict)).Code);
        Assert.Contains(await owner.GetFromJsonAsync<List<PrintJobResponse>>("api/v1/print-jobs")!, j => j.Id == job.Id);
    }

    [Fact]
    public async Task A_printer_takes_a_known_kind_and_an_agent_and_register_of_its_unit()
    {
        var owner = await server.SignInAsync();
        // Posts a printer and returns the refusal code from the expected 422.
        async Task<string> Refusal(PrinterRequest request) => (await owner.PostAsJsonAsync("api/v1/printers", request).RefusedWith(HttpStatusCode.UnprocessableEntity)).Code;

        Assert.Equal("printer_kind_invalid", await Refusal(new PrinterRequest("L", "Laser", Kind: "LASER")));
        // A random agent id or cash register id matches nothing in the unit, so each is refused
        // with its own code.
        Assert.Equal("print_agent_invalid", await Refusal(new PrinterRequest("A", "Agente", AgentId: Guid.NewGuid())));
        Assert.Equal("cash_register_invalid", await Refusal(new PrinterRequest("R", "Caixa", CashRegisterId: Guid.NewGuid())));
    }

    /// <summary>
    /// Queries jobs filtered by status up to 100 times, 200 ms apart (about 20 seconds). It returns
    /// the job as soon as it appears with that status and throws TimeoutException otherwise.
    /// </summary>
    internal static async Task<PrintJobResponse> JobAsync(HttpClient owner, Guid id, string status)
    {
        for (var wait = 0; wait < 100; wait++, await Task.Delay(200))
        {
            var jobs = await owner.GetFromJsonAsync<List<PrintJobResponse>>($"api/v1/print-jobs?status={status}");
            if (jobs!.FirstOrDefault(j => j.Id == id) is { } job) return job;
        }

        throw new TimeoutException($"O trabalho {id} não chegou a {status}.");
    }
}

public class PrintAgentServerTests(ServerFixture server) : IClassFixture<ServerFixture>
{
    [Fact]
    public async Task A21_an_agent_pairs_with_a_code_and_is_revoked()
    {
        var owner = await server.SignInAsync();
        var (agent, source) = await PairAsync(owner, "Balcão");
        // A freshly paired agent is reported online.
        Assert.True(agent.Online);

        Assert.Equal(HttpStatusCode.NoContent, (await owner.PostAsync($"api/v1/print-agents/{agent.Id}/revoke", null)).StatusCode);
        Assert.NotNull((await owner.GetFromJsonAsync<List<PrintAgentResponse>>("api/v1/print-agents"))!.Single(a => a.Id == agent.Id).RevokedAt);
        // After revocation the agent's job source throws on its next poll, with a message
        // containing revogado.
        var refused = await Assert.ThrowsAsync<AgentException>(() => source.NextAsync(CancellationToken.None));
        Assert.Contains("revogado", refused.Message);
    }

    [Fact]
    public async Task A_pairing_code_is_read_loosely_but_serves_once_and_an_agent_confirms_only_its_own_jobs()
    {
        var owner = await server.SignInAsync();
        var code = await owner.PostFor<PrintAgentPairingResponse>("print-agents/pairing-code");
        // The code is loosened by swapping dashes for spaces and lowercasing it, and pairing still
        // succeeds with exit code 0.
        var loose = code.Code.Replace("-", " ").ToLowerInvariant();
        Assert.Equal(0, await AgentProgram.RunAsync(["pair", "--server", Url, "--code", loose, "--name", "Bar", "--data", Temp()]));
        // Reusing the same code returns exit code 1, because a code serves only once.
        Assert.Equal(1, await AgentProgram.RunAsync(["pair", "--server", Url, "--code", code.Code, "--name", "Bar 2", "--data", Temp()]));

        var (other, _) = await PairAsync(owner, "Salão");
        var (_, source) = await PairAsync(owner, "Cozinha");
        // The printer belongs to the first agent, so its job is not offered to the second.
        var printer = await owner.PostFor<PrinterResponse>("printers", new PrinterRequest("SAL", "Salão", "SALAO", "THERMAL_80", LoopbackPrinter.Closed, AgentId: other.Id));
        var job = await owner.PostFor<PrintJobResponse>($"printers/{printer.Id}/test");
        // A null from the second agent's source means there is no job for it.
        Assert.Null(await source.NextAsync(CancellationToken.None));
        // Confirming a job that belongs to another agent throws.
        await Assert.ThrowsAsync<AgentException>(() => source.AcknowledgeAsync(job.Id, true, null, CancellationToken.None));
    }

    [Fact]
    public async Task P4_the_agents_run_command_prints_and_acknowledges_its_jobs()
    {
        using var printer = new LoopbackPrinter();
        var owner = await server.SignInAsync();
        var code = await owner.PostFor<PrintAgentPairingResponse>("print-agents/pairing-code");
        var data = Temp();
        Assert.Equal(0, await AgentProgram.RunAsync(["pair", "--server", Url, "--code", code.Code, "--name", "Caixa", "--data", data]));
        // The printer is bound to the agent through the id read back from the state saved in the
        // data directory.
        var created = await owner.PostFor<PrinterResponse>("printers", new PrinterRequest("CX", "Caixa", "CAIXA", "THERMAL_80", printer.Connection, AgentId: new AgentStore(data).Load()!.AgentId));
        var job = await owner.PostFor<PrintJobResponse>($"printers/{created.Id}/test");

        // The agent as it is installed: its own build, started as a program.
        var repository = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(repository, "Solretor.slnx"))) repository = Path.GetDirectoryName(repository)!;
        // Walks up from the test output to the folder holding Solretor.slnx, then uses the agent
        // project's output under the same configuration folder name as the test build.
        var built = Path.Combine(repository, "001_SolretorPrintAgent", "bin", new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name, "net10.0");
        // Starts the built agent with dotnet and its run command on the same data directory, so it
        // acts as the paired identity.
        using var agent = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("dotnet",
            [Path.Combine(built, "Solretor.PrintAgent.dll"), "run", "--data", data]))!;
        try
        {
            await printer.WaitForAsync("PÁGINA DE TESTE");
            await PrintingTests.JobAsync(owner, job.Id, "PRINTED");
        }
        finally
        {
            // Killing the whole process tree in finally keeps the agent from outliving the test
            // when a wait times out.
            agent.Kill(entireProcessTree: true);
        }
    }

    /// <summary>
    /// Base address of the test server, passed to the agent's --server option.
    /// </summary>
    private string Url => server.Client.BaseAddress!.ToString();

    /// <summary>
    /// Gets a one-time pairing code, runs the pair command into a new temp directory, then loads
    /// the saved state and finds the agent by its id, checking the name. The returned source polls
    /// jobs over the network as that agent.
    /// </summary>
    private async Task<(PrintAgentResponse Agent, IPrintJobSource Source)> PairAsync(HttpClient owner, string name)
    {
        var code = await owner.PostFor<PrintAgentPairingResponse>("print-agents/pairing-code");
        var data = Temp();
        Assert.Equal(0, await AgentProgram.RunAsync(["pair", "--server", Url, "--code", code.Code, "--name", name, "--data", data]));
        var state = new AgentStore(data).Load()!;
        var agent = (await owner.GetFromJsonAsync<List<PrintAgentResponse>>("api/v1/print-agents"))!.Single(a => a.Id == state.AgentId);
        Assert.Equal(name, agent.Name);
        return (agent, AgentClient.Network().Source(state));
    }

    /// <summary>
    /// Each call makes a new temp directory, so agents paired in the same test don't share stored
    /// state.
    /// </summary>
    private static string Temp() => Directory.CreateTempSubdirectory("agente-").FullName;
}

/// <summary>A thermal printer on a loopback port, as stubs/PrinterStandIn is: it keeps each connection's bytes as one page.</summary>
internal sealed class LoopbackPrinter : IDisposable
{
    /// <summary>
    /// Port 0 lets the system pick a free port, which Connection reads back.
    /// </summary>
    private readonly TcpListener listener = new(IPAddress.Loopback, 0);

    public LoopbackPrinter()
    {
        // Registers the code-pages provider so that code page 860 can be used for decoding.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        listener.Start();
        // The background loop accepts one connection at a time and reads until the client closes
        // it, so each connection becomes exactly one page.
        _ = Task.Run(async () =>
        {
            while (true)
            {
                using var client = await listener.AcceptTcpClientAsync();
                using var bytes = new MemoryStream();
                await client.GetStream().CopyToAsync(bytes);
                Pages.Enqueue(Encoding.GetEncoding(860).GetString(bytes.ToArray()));
            }
        });
    }

    /// <summary>A loopback port nothing listens on.</summary>
    public static string Closed { get; } = new LoopbackPrinter().Stop();

    /// <summary>
    /// A concurrent queue, because the accept loop adds pages while tests read them.
    /// </summary>
    public ConcurrentQueue<string> Pages { get; } = new();

    public string Connection => $$"""{"transport":"tcp","host":"127.0.0.1","port":{{((IPEndPoint)listener.LocalEndpoint).Port}}}""";

    /// <summary>
    /// Checks every 200 ms, up to 100 times, for a page containing the text and returns the first
    /// match. It throws TimeoutException if none shows up.
    /// </summary>
    public async Task<string> WaitForAsync(string text)
    {
        for (var wait = 0; wait < 100 && !Pages.Any(p => p.Contains(text)); wait++) await Task.Delay(200);
        return Pages.FirstOrDefault(p => p.Contains(text)) ?? throw new TimeoutException($"Nada com \"{text}\" foi impresso.");
    }

    public void Dispose() => listener.Dispose();

    /// <summary>
    /// Reads the connection before disposing the listener, so the returned port is one nothing
    /// listens on.
    /// </summary>
    private string Stop()
    {
        var connection = Connection;
        Dispose();
        return connection;
    }
}

/// <summary>
/// Runs against the secure fixture, where pairing must confirm the server's short code before the
/// agent trusts it.
/// </summary>
public class PrintAgentPinningTests(Desktop.SecureServerFixture server) : IClassFixture<Desktop.SecureServerFixture>
{
    [Fact]
    public async Task P1_P3_an_agent_pairs_over_the_servers_own_authority_once_its_short_code_is_confirmed_and_shows_the_pairing()
    {
        var owner = await server.SignInAsync();
        var tls = (await server.Client.GetFromJsonAsync<TlsInfoResponse>("api/v1/tls"))!;
        var url = server.Client.BaseAddress!.ToString();
        var refused = Directory.CreateTempSubdirectory("agente-").FullName;
        var code = await owner.PostFor<PrintAgentPairingResponse>("print-agents/pairing-code");
        // A wrong confirmation code makes pair return 1 and saves no state.
        Assert.Equal(1, await AgentProgram.RunAsync(["pair", "--server", url, "--code", code.Code, "--confirm", "0000 0000", "--data", refused]));
        Assert.Null(new AgentStore(refused).Load());

        var data = Directory.CreateTempSubdirectory("agente-").FullName;
        // The right short code is accepted even when lowercased.
        Assert.Equal(0, await AgentProgram.RunAsync(["pair", "--server", url, "--code", code.Code, "--confirm", tls.ShortCode!.ToLowerInvariant(), "--data", data]));
        var state = new AgentStore(data).Load()!;
        // The saved server URL points at the HTTPS port that the TLS route reports, and the
        // authority is pinned.
        Assert.StartsWith($"https://127.0.0.1:{tls.HttpsPort}/", state.ServerUrl);
        Assert.NotNull(state.PinnedAuthority);
        // A null from the pinned source shows it can reach the server and has no jobs queued.
        Assert.Null(await AgentClient.Network().Source(state).NextAsync(CancellationToken.None));

        var shown = new StringWriter();
        var console = Console.Out;
        // Console output is redirected to capture what the status command prints, and restored in
        // finally even if the command throws.
        Console.SetOut(shown);
        try
        {
            Assert.Equal(0, await AgentProgram.RunAsync(["status", "--data", data]));
        }
        finally
        {
            Console.SetOut(console);
        }
        // The status text shows the agent id, the unit name, the server URL and that the
        // certificate is pinned.
        Assert.Contains($"({state.AgentId}) de {state.UnitName}", shown.ToString());
        Assert.Contains($"Servidor: {state.ServerUrl} (certificado fixado)", shown.ToString());
    }
}
