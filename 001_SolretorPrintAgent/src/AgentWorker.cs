/*
 * Runs a print dispatcher as a hosted background service: it builds a dispatcher over the injected
 * job source, sends its messages to the logger, and runs it until the host stops.
 */
using Solretor.Printing;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Solretor.PrintAgent;

public sealed class AgentWorker : BackgroundService
{
    private readonly IPrintJobSource _source;
    private readonly ILogger<AgentWorker> _log;

    public AgentWorker(IPrintJobSource source, ILogger<AgentWorker> log)
    {
        _source = source;
        _log = log;
    }

    protected override Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // The fixed "{Message}" template logs each message as a value, so braces in message text
        // are not read as placeholders.
        var dispatcher = new PrintDispatcher(_source, TimeSpan.FromSeconds(2), m => _log.LogInformation("{Message}", m));
        return dispatcher.RunAsync(stoppingToken);
    }
}
