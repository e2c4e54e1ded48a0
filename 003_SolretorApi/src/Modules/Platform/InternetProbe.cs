/*
 * Periodically sends a GET to a configured URL and exposes the result as a status string with the
 * check time. The first check runs immediately, and a log line is written only when the status
 * changes.
 */
namespace Solretor.Api.Modules.Platform;

using Solretor.Api.Hosting;
using Microsoft.Extensions.Options;

public sealed class InternetProbe : BackgroundService
{
    private readonly IHttpClientFactory httpClients;
    private readonly IOptions<SolretorOptions> options;
    private readonly TimeProvider time;
    private readonly ILogger<InternetProbe> log;

    public InternetProbe(IHttpClientFactory httpClients, IOptions<SolretorOptions> options, TimeProvider time, ILogger<InternetProbe> log)
    {
        this.httpClients = httpClients; this.options = options; this.time = time; this.log = log;
        // Stays NOT_CHECKED until a probe completes, and permanently when no URL is configured.
        Status = "NOT_CHECKED";
    }

    public string Status { get; private set; }
    public DateTimeOffset? CheckedAt { get; private set; }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var probe = options.Value.InternetProbe;
        if (string.IsNullOrWhiteSpace(probe.Url)) return; // no probe URL configured: no background probe
        // Shorter intervals are raised to 15 seconds: a configured 5 gives 15, while 60 stays 60.
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(Math.Max(15, probe.IntervalSeconds)));
        do
        {
            var previous = Status;
            try
            {
                using var client = httpClients.CreateClient("internet-probe");
                client.Timeout = TimeSpan.FromSeconds(5);
                // Only headers are awaited, so any HTTP response, even an error status, counts as
                // reachable.
                using var response = await client.GetAsync(probe.Url, HttpCompletionOption.ResponseHeadersRead, stoppingToken);
                Status = "AVAILABLE";
            }
            catch (Exception exception) when ((exception is HttpRequestException or TaskCanceledException) && !stoppingToken.IsCancellationRequested)
            {
                // Errors raised during shutdown are not caught here, so cancellation ends the
                // service rather than recording UNAVAILABLE.
                Status = "UNAVAILABLE";
            }
            CheckedAt = time.GetUtcNow();
            if (previous != Status) log.LogInformation("Internet reachability: {Status}. Local operation is not affected.", Status);
        }
        while (await timer.WaitForNextTickAsync(stoppingToken));
    }
}
