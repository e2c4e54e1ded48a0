using Solretor.Api.Hosting;
using Microsoft.Extensions.Options;

namespace Solretor.Api.Modules.Backup;

// Tests the newest backup every few days, a little after the daily
// one is written. Runs only while backups are enabled.
public sealed class BackupVerifierWorker(
    BackupVerifier verifier, TimeProvider time, IOptions<SolretorOptions> options, ILogger<BackupVerifierWorker> log) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var settings = options.Value.Backup;
        // Zero or negative VerifyEveryDays turns verification off.
        if (!settings.Enabled || settings.VerifyEveryDays <= 0) return;

        using var timer = new PeriodicTimer(TimeSpan.FromMinutes(10));
        while (await timer.WaitForNextTickAsync(stoppingToken))
        {
            try
            {
                // The daily backup writes at DailyHour; an hour later
                // gives it time to finish.
                var now = time.GetLocalNow();
                // Wraps past midnight: DailyHour 23 checks at hour 0. With a 10-minute timer this
                // hour gets about six chances.
                if (now.Hour != (settings.DailyHour + 1) % 24) continue;

                var last = await verifier.LastAsync(stoppingToken);
                // Daily after a failed test, otherwise every
                // VerifyEveryDays days, with a few hours' slack.
                if (last is null || time.GetUtcNow() - last.CheckedAt >= TimeSpan.FromDays(last.Succeeded ? settings.VerifyEveryDays : 1) - TimeSpan.FromHours(3))
                    await verifier.VerifyLatestAsync(stoppingToken);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                log.LogWarning(ex, "Restore test scheduling failed; will try again");
            }
        }
    }
}
