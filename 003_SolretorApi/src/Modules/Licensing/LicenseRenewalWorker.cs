using Solretor.Api.Hosting;
using Microsoft.Extensions.Options;

namespace Solretor.Api.Modules.Licensing;

/// <summary>
/// Background renewal: one round at start-up and then one every RenewalCheckMinutes.
/// A failed round is logged and the current license is kept.
/// </summary>
public sealed class LicenseRenewalWorker(
    OnlineLicensing online,
    IOptions<SolretorOptions> options,
    ILogger<LicenseRenewalWorker> log) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var opts = options.Value.Licensing;
        if (!opts.OnlineRenewal)
        {
            return;
        }

        // Clamped to at least one minute; a zero or negative setting would make PeriodicTimer
        // throw.
        using var timer = new PeriodicTimer(TimeSpan.FromMinutes(Math.Max(1, opts.RenewalCheckMinutes)));
        // do/while runs the first round at start-up instead of after the first tick.
        do
        {
            try
            {
                // Without force, a missing token or a renewal not yet due just returns false, so
                // most ticks don't contact the portal.
                await online.RenewAsync(force: false, stoppingToken);
            }
            catch (Exception failure) when (failure is not OperationCanceledException)
            {
                // The incumbent license is still in force, so a portal outage is logged
                // and retried - never a reason to take the API down.
                log.LogWarning(failure, "License renewal check failed; the current license is kept");
            }
        }
        while (await timer.WaitForNextTickAsync(stoppingToken));
    }
}
