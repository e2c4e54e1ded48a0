using Dapper;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using Npgsql;

namespace Solretor.Api.Modules.Platform;

/// <summary>
/// Liveness check beyond "the process is running": confirms the server can
/// still reach PostgreSQL and that its outbox isn't piling up unpublished.
/// </summary>
public sealed class DatabaseHealthCheck(NpgsqlDataSource dataSource) : IHealthCheck
{
    // From this many unpublished outbox rows on, the check reports degraded.
    private const long BacklogThreshold = 5_000;

    public async Task<HealthCheckResult> CheckHealthAsync(
        HealthCheckContext context, CancellationToken ct = default)
    {
        try
        {
            // Any Npgsql failure, whether opening or counting, is reported as unreachable; other
            // exceptions propagate to the health-check framework.
            await using var connection = await dataSource.OpenConnectionAsync(ct);
            var pending = await connection.ExecuteScalarAsync<long>(
                "select count(*) from outbox_event where published_at is null");
            var data = new Dictionary<string, object> { ["outboxPending"] = pending };

            // Strictly below the threshold is healthy: 4,999 unpublished rows is healthy, 5,000 is
            // degraded.
            return pending < BacklogThreshold
                ? HealthCheckResult.Healthy("database reachable", data)
                : HealthCheckResult.Degraded("outbox is not draining", data: data);
        }
        catch (NpgsqlException exception)
        {
            return HealthCheckResult.Unhealthy("database unreachable", exception);
        }
    }
}
