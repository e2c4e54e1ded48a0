/*
 * Immutable records carrying production summaries, realtime event messages, hourly revenue,
 * station prep times and top items as plain data without behavior.
 */
namespace Solretor.Contracts;

public sealed record ProductionSummaryResponse(int? PeakHour, int PeakItems, int ItemsToday);

public sealed record RealtimeMessage(
    Guid RestaurantUnitId, string EventType, string AggregateType, Guid AggregateId,
    string? Payload, string? CorrelationId, DateTimeOffset? OccurredAt);

/// <summary>
/// Money is held as whole cents in a long, not as a decimal amount.
/// </summary>
public sealed record HourBucket(int Hour, long RevenueCents, bool Forecast);
public sealed record StationPrep(Guid StationId, string Name, long? AveragePrepSeconds, long Tickets);
public sealed record TopItem(Guid ProductId, string Name, long Quantity, long RevenueCents);
