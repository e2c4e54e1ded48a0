namespace Solretor.Api.Shared;

/// <summary>
/// A state change waiting to reach realtime subscribers (table outbox_event). It is written in the
/// same transaction as the change itself, so an event exists exactly when its change committed;
/// <see cref="OutboxRelay"/> publishes it and stamps <see cref="PublishedAt"/>.
/// </summary>
public sealed class OutboxEvent
{
    public Guid Id { get; set; }
    public Guid OrganizationId { get; set; }

    /// <summary>
    /// The unit whose subscribers receive the event; rows without one are marked published without
    /// being sent.
    /// </summary>
    public Guid? RestaurantUnitId { get; set; }

    public string AggregateType { get; set; } = "";
    public Guid AggregateId { get; set; }

    /// <summary>Dotted name such as "order.submitted"; subscribers filter on its prefix.</summary>
    public string EventType { get; set; } = "";

    /// <summary>JSON document (jsonb) sent to subscribers as it is.</summary>
    public string Payload { get; set; } = "{}";

    public string? CorrelationId { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset? PublishedAt { get; set; }

    /// <summary>How many relay passes have sent the event.</summary>
    public int Attempts { get; set; }
}
