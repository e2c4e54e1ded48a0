using System.Data.Common;
using Dapper;
using Solretor.Api.Hosting;
using Microsoft.Extensions.Options;
using Npgsql;

namespace Solretor.Api.Modules.Backup;

// Runs the scheduled backups: one a day after the configured time,
// plus requested backups, throttled so a burst of requests
// doesn't mean a burst of backups. Skipped entirely when backups are
// disabled in the settings.
public sealed class BackupScheduler : BackgroundService
{
    private readonly BackupService backups;
    private readonly NpgsqlDataSource dataSource;
    private readonly TimeProvider time;
    private readonly IOptions<SolretorOptions> options;
    private readonly ILogger<BackupScheduler> log;

    public BackupScheduler(BackupService backups, NpgsqlDataSource dataSource, TimeProvider time, IOptions<SolretorOptions> options, ILogger<BackupScheduler> log)
    {
        this.backups = backups;
        this.dataSource = dataSource;
        this.time = time;
        this.options = options;
        this.log = log;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var settings = options.Value.Backup;
        if (!settings.Enabled) return;

        using var timer = new PeriodicTimer(TimeSpan.FromMinutes(1));
        // Both waits stay pending across loop turns; each is replaced only after it completes, so
        // a tick or request is never lost by re-arming early.
        var ticks = timer.WaitForNextTickAsync(stoppingToken).AsTask();
        var request = backups.Requests.Reader.ReadAsync(stoppingToken).AsTask();

        while (!stoppingToken.IsCancellationRequested)
        {
            var done = await Task.WhenAny(ticks, request);

            try
            {
                if (done == request)
                {
                    var reason = await request;
                    // Re-armed before the throttle check, so a throttled request is dropped rather
                    // than retried later.
                    request = backups.Requests.Reader.ReadAsync(stoppingToken).AsTask();
                    // Requests within MinMinutesBetweenRuns of any run, daily or requested, are
                    // ignored.
                    if (await MinutesSinceLastRunAsync(stoppingToken) < settings.MinMinutesBetweenRuns) continue;

                    await backups.RunAsync(reason, stoppingToken);
                }
                else
                {
                    // False means the timer was disposed; the worker stops.
                    if (!await ticks) return;
                    ticks = timer.WaitForNextTickAsync(stoppingToken).AsTask();

                    if (await DailyDueAsync(stoppingToken))
                        await backups.RunAsync("diario", stoppingToken);
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                log.LogWarning(ex, "Backup scheduling failed; will try again");
            }
        }
    }

    // The daily backup is due once the configured hour of the day has
    // passed and no daily backup file exists yet for the current local day;
    // a run that failed or never finished leaves none, so it is retried.
    // Days are measured in local time, not UTC.
    private async Task<bool> DailyDueAsync(CancellationToken ct)
    {
        var local = time.GetLocalNow();
        if (local.Hour < options.Value.Backup.DailyHour) return false;

        // Local midnight converted to UTC to compare with the stored started_at.
        var todayStart = new DateTimeOffset(local.Date, local.Offset).ToUniversalTime();

        await using var connection = await dataSource.OpenConnectionAsync(ct);
        return !await connection.ExecuteScalarAsync<bool>(
            "select exists (select 1 from backup_run where reason = @reason and started_at >= @todayStart and file_name is not null)",
            new { reason = "diario", todayStart });
    }

    private async Task<double> MinutesSinceLastRunAsync(CancellationToken ct)
    {
        await using var connection = await dataSource.OpenConnectionAsync(ct);
        var last = await connection.ExecuteScalarAsync<DateTime?>("select max(started_at) from backup_run");
        // No run yet counts as infinitely long ago, so the first request always runs. started_at
        // comes back unspecified and is read as UTC.
        return last is null ? double.MaxValue : (time.GetUtcNow() - new DateTimeOffset(DateTime.SpecifyKind(last.Value, DateTimeKind.Utc))).TotalMinutes;
    }
}
