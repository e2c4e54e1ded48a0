/*
 * Every ten minutes, reads the enabled units from public_menu_setting and publishes each unit's
 * public menu through PublicMenuService, resolved from a new scope per unit. A failing unit or a
 * failing query is logged as a warning and retried on the next tick, while cancellation ends the
 * loop.
 */
using Dapper;
using Microsoft.Extensions.Hosting;

namespace Solretor.Api.Modules.Menu;

public sealed class PublicMenuWorker(IServiceScopeFactory scopes, Npgsql.NpgsqlDataSource dataSource, ILogger<PublicMenuWorker> log) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // The first publication runs only after the first ten-minute tick, not at startup.
        using var timer = new PeriodicTimer(TimeSpan.FromMinutes(10));
        while (await timer.WaitForNextTickAsync(stoppingToken))
        {
            try
            {
                await using var connection = await dataSource.OpenConnectionAsync(stoppingToken);
                // The unit list is re-read on every tick, so a unit that is enabled or disabled is
                // picked up on the next tick.
                var units = await connection.QueryAsync<Guid>("select restaurant_unit_id from public_menu_setting where enabled");
                foreach (var unitId in units)
                {
                    // Each unit's publication gets its own scoped services, which are disposed
                    // before the next unit starts.
                    await using var scope = scopes.CreateAsyncScope();
                    // A failure here is logged and the remaining units are still published.
                    try
                    {
                        await scope.ServiceProvider.GetRequiredService<PublicMenuService>().PublishAsync(unitId, stoppingToken);
                    }
                    catch (Exception unitFailure) when (unitFailure is not OperationCanceledException)
                    {
                        log.LogWarning(unitFailure, "Public menu publication failed for unit {UnitId}; will try again", unitId);
                    }
                }
            }
            // Graceful shutdown stops the timer wait; must not be logged as failure.
            catch (Exception failure) when (failure is not OperationCanceledException)
            {
                // A transient failure must not end background publication.
                log.LogWarning(failure, "Public menu publication failed; will try again");
            }
        }
    }
}
