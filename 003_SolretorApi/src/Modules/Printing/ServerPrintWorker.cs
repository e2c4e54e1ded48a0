/*
 * Runs the print dispatcher inside the server process while the host is alive. It starts only when
 * printing ServerDispatch is enabled and Mode is "LOCAL"; otherwise ExecuteAsync returns a
 * completed task, leaving printing to paired agents.
 */
using Solretor.Api.Hosting;
using Solretor.Printing;
using Microsoft.Extensions.Options;

namespace Solretor.Api.Modules.Printing;

/// <summary>MODE=LOCAL: drena a fila de impressão no próprio processo do servidor.</summary>
public sealed class ServerPrintWorker : BackgroundService
{
    private readonly ServerPrintSource source;
    private readonly IOptions<SolretorOptions> options;
    private readonly ILogger<ServerPrintWorker> log;

    public ServerPrintWorker(ServerPrintSource source, IOptions<SolretorOptions> options, ILogger<ServerPrintWorker> log)
    {
        this.source = source;
        this.options = options;
        this.log = log;
    }

    protected override Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Mode is compared case-insensitively, so "local" also enables the worker.
        if (!options.Value.Printing.ServerDispatch || !string.Equals(options.Value.Mode, "LOCAL", StringComparison.OrdinalIgnoreCase))
            return Task.CompletedTask;
        // PollSeconds becomes the dispatcher's interval, e.g. 5 gives five seconds; messages are
        // logged through a "{Message}" template so their text is never parsed as one.
        var dispatcher = new PrintDispatcher(source, TimeSpan.FromSeconds(options.Value.Printing.PollSeconds), m => log.LogInformation("{Message}", m));
        return dispatcher.RunAsync(stoppingToken);
    }
}
