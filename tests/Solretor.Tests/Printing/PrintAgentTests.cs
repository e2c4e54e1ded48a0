/*
 * Runs the print agent's command line in-process against a loopback listener that stands in for a
 * network printer. It also drives PrintDispatcher with a one-job source to see how a misconfigured
 * printer is acknowledged.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Solretor.PrintAgent;
using Solretor.Printing;

namespace Solretor.Tests.Printing;

public class PrintAgentTests
{
    [Fact]
    public async Task Test_command_sends_a_test_page_to_a_network_printer()
    {
        using var printer = new TcpListener(IPAddress.Loopback, 0);
        printer.Start();
        // The accept starts before the agent runs and is awaited only after the agent exits.
        var received = ReceiveAsync(printer);
        var connection = $$"""{"transport":"tcp","host":"127.0.0.1","port":{{((IPEndPoint)printer.LocalEndpoint).Port}}}""";

        var exit = await AgentProgram.RunAsync(["test", "--kind", "THERMAL_80", "--connection", connection, "--data", DataDirectory()]);

        Assert.Equal(0, exit);
        var bytes = await received.WaitAsync(TimeSpan.FromSeconds(10));
        // ESC @ is the ESC/POS initialize command, so the page opens by resetting the printer.
        Assert.Equal([0x1B, (byte)'@'], bytes[..2]);
        Assert.Contains("DE TESTE", Encoding.Latin1.GetString(bytes));
    }

    [Fact]
    public async Task Status_without_pairing_returns_1()
    {
        // A new data directory holds no pairing, so status exits with 1.
        Assert.Equal(1, await AgentProgram.RunAsync(["status", "--data", DataDirectory()]));
    }

    [Fact]
    public async Task Dispatcher_acknowledges_a_misconfigured_printer_as_failed()
    {
        // The connection "{}" has no transport, which parsing treats as a configuration error.
        var source = new OneJobSource(new DispatchJob(Guid.NewGuid(), "TEST_PAGE", "{}", "Caixa 1", "THERMAL_80", "{}"));

        var handled = await new PrintDispatcher(source, TimeSpan.FromSeconds(1)).DrainAsync(CancellationToken.None);

        Assert.Equal(1, handled);
        Assert.False(source.Success);
        // The failure message is prefixed with the printer name taken from the job.
        Assert.StartsWith("Caixa 1: ", source.Error);
    }

    private static string DataDirectory() => Directory.CreateTempSubdirectory("agente-").FullName;

    private static async Task<byte[]> ReceiveAsync(TcpListener listener)
    {
        using var client = await listener.AcceptTcpClientAsync();
        using var bytes = new MemoryStream();
        // Reads until the agent closes its side, so the array holds the whole page.
        await client.GetStream().CopyToAsync(bytes);
        return bytes.ToArray();
    }

    private sealed class OneJobSource(DispatchJob job) : IPrintJobSource
    {
        /// <summary>
        /// The job is handed out once and then cleared, so the drain ends after one job.
        /// </summary>
        private DispatchJob? next = job;

        public bool? Success { get; private set; }

        public string? Error { get; private set; }

        public Task<DispatchJob?> NextAsync(CancellationToken ct)
        {
            var taken = next;
            next = null;
            return Task.FromResult(taken);
        }

        public Task AcknowledgeAsync(Guid jobId, bool success, string? error, CancellationToken ct)
        {
            (Success, Error) = (success, error);
            return Task.CompletedTask;
        }
    }
}
