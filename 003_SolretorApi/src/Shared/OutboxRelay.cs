/*
 * Moves pending outbox rows to the realtime hub in a background loop and marks them published in
 * the same database transaction. ExecuteAsync drains batches through RelayBatchAsync until one
 * comes back short, then waits on the shared signal before the next cycle. Each batch locks its
 * rows, publishes the ones that have a restaurant unit, marks every selected row and commits, and
 * only after that updates LastRelayAt and the relayed counter.
 */
using Dapper;
using Solretor.Api.Modules.Realtime;
using Solretor.Contracts;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using Npgsql;

namespace Solretor.Api.Shared;

public sealed class OutboxRelay(
    NpgsqlDataSource dataSource,
    RealtimeHub hub,
    OutboxSignal signal,
    IOptions<OutboxOptions> options,
    TimeProvider time,
    ILogger<OutboxRelay> log) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var interval = TimeSpan.FromMilliseconds(options.Value.PollIntervalMs);
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                int processed;
                // Draining continues while batches come back full. With BatchSize 100 and 250
                // pending rows it runs 100, 100 and 50, then stops. With exactly 200 rows it needs
                // a third, empty batch to stop.
                do { processed = await RelayBatchAsync(stoppingToken); }
                while (processed == options.Value.BatchSize);
            }
            catch (Exception ex) when (ex is NpgsqlException or TimeoutException or InvalidOperationException)
            {
                // Only database, timeout and invalid-operation errors are caught here;
                // cancellation and other exceptions propagate out of ExecuteAsync.
                Telemetry.OutboxFailures.Add(1);
                log.LogWarning(ex, "Outbox relay cycle failed; retrying");
            }
            await signal.WaitAsync(interval, stoppingToken);
        }
    }

    public DateTimeOffset? LastRelayAt { get; private set; }

    public async Task<int> RelayBatchAsync(CancellationToken ct)
    {
        await using var connection = await dataSource.OpenConnectionAsync(ct);
        await using var transaction = await connection.BeginTransactionAsync(ct);
        // Skip locked lets concurrent relays take separate rows, and the locks hold until commit.
        // If anything throws first, the transaction is disposed without committing, so the rows
        // are selected again later.
        var rows = (await connection.QueryAsync<PendingEvent>(new CommandDefinition("""
            select id, restaurant_unit_id as RestaurantUnitId, aggregate_type as AggregateType, aggregate_id as AggregateId,
                   event_type as EventType, payload::text as Payload, correlation_id as CorrelationId, created_at as CreatedAt
            from outbox_event where published_at is null
            order by created_at limit @size for update skip locked
            """, new { size = options.Value.BatchSize }, transaction: transaction, cancellationToken: ct))).ToList();

        var published = new List<Guid>(rows.Count);
        foreach (var row in rows)
        {
            // Rows with no restaurant unit are not sent to the hub but are still added to
            // published, so they get marked too.
            if (row.RestaurantUnitId is { } unitId)
            {
                hub.Publish(new RealtimeMessage(
                    unitId,
                    row.EventType,
                    row.AggregateType,
                    row.AggregateId,
                    row.Payload,
                    row.CorrelationId,
                    new DateTimeOffset(DateTime.SpecifyKind(row.CreatedAt, DateTimeKind.Utc), TimeSpan.Zero)));
            }
            published.Add(row.Id);
        }

        if (published.Count > 0)
        {
            await connection.ExecuteAsync(new CommandDefinition(
                "update outbox_event set published_at = @now, attempts = attempts + 1 where id = any(@ids)",
                new { now = time.GetUtcNow(), ids = published.ToArray() },
                transaction: transaction,
                cancellationToken: ct));
        }

        // The return value is the selected row count, which drives the drain loop.
        await transaction.CommitAsync(ct);
        LastRelayAt = time.GetUtcNow();
        Telemetry.OutboxRelayed.Add(published.Count);
        return rows.Count;
    }

    private sealed class PendingEvent
    {
        public Guid Id { get; set; }
        public Guid? RestaurantUnitId { get; set; }
        public string AggregateType { get; set; } = "";
        public Guid AggregateId { get; set; }
        public string EventType { get; set; } = "";
        public string Payload { get; set; } = "{}";
        public string? CorrelationId { get; set; }
        public DateTime CreatedAt { get; set; }
    }
}
