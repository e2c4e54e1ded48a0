using Microsoft.EntityFrameworkCore;
using Solretor.Api.Infrastructure;
using Solretor.ServiceDefaults;

namespace Solretor.Api.Shared;

/// <summary>
/// Adds realtime events to the request's <see cref="MesaDbContext"/>, to be saved with the change
/// they announce (transactional outbox). Once the events are durable — at the save when no
/// transaction is open, otherwise when <see cref="UnitOfWork"/> commits — the relay is woken.
/// </summary>
public sealed class OutboxWriter
{
    private readonly MesaDbContext db;
    private readonly CorrelationId correlation;
    private readonly OutboxSignal signal;
    private readonly TimeProvider time;

    /// <summary>Events saved to the database but maybe not yet committed.</summary>
    private bool saved;

    /// <summary>Events recorded since the last save.</summary>
    private bool recorded;

    public OutboxWriter(MesaDbContext db, CorrelationId correlation, OutboxSignal signal, TimeProvider time)
    {
        this.db = db;
        this.correlation = correlation;
        this.signal = signal;
        this.time = time;
        db.SavedChanges += (_, _) =>
        {
            if (!recorded)
            {
                return;
            }

            recorded = false;
            saved = true;
            // Without an open transaction the save itself committed.
            if (db.Database.CurrentTransaction is null)
            {
                Committed();
            }
        };
    }

    public void Record(
        Guid organizationId,
        Guid? restaurantUnitId,
        string aggregateType,
        Guid aggregateId,
        string eventType,
        object payload)
    {
        db.OutboxEvents.Add(new OutboxEvent
        {
            Id = Guid.CreateVersion7(),
            OrganizationId = organizationId,
            RestaurantUnitId = restaurantUnitId,
            AggregateType = aggregateType,
            AggregateId = aggregateId,
            EventType = eventType,
            Payload = MesaJson.Serialize(payload),
            CorrelationId = correlation.Value,
            CreatedAt = time.GetUtcNow(),
        });
        recorded = true;
    }

    /// <summary>Called once the surrounding transaction committed: wakes the relay if this scope wrote events.</summary>
    internal void Committed()
    {
        if (saved)
        {
            saved = false;
            signal.Notify();
        }
    }
}
