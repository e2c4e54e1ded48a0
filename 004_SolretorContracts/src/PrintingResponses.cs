/*
 * Sealed immutable records shaping responses: a print job for an agent, a retry count, and
 * production tickets with their items. Positional parameters set constructor order, so reordering
 * them breaks callers.
 */
namespace Solretor.Contracts;

public sealed record PrintAgentJobResponse(
    Guid Id, string DocumentType, string Payload, string PrinterName, string PrinterKind, string Connection);

public sealed record PrintRetryResponse(int Retried);

/// <summary>
/// ServiceSessionCode, StartedAt, CompletedAt and ReadySeconds are nullable, so consumers must
/// handle their absence.
/// </summary>
public sealed record TicketResponse(
    Guid Id,
    Guid OrderId,
    long OrderNumber,
    long? ServiceSessionCode,
    Guid ProductionStationId,
    string StationCode,
    string Status,
    DateTimeOffset CreatedAt,
    DateTimeOffset? StartedAt,
    DateTimeOffset? CompletedAt,
    long WaitingSeconds,
    long? ReadySeconds,
    IReadOnlyList<string> TableCodes,
    IReadOnlyList<string> TableLabels,
    IReadOnlyList<TicketItemResponse> Items);

public sealed record TicketItemResponse(
    Guid OrderItemId,
    string ProductName,
    string? VariationName,
    int Quantity,
    string? Notes,
    string Status,
    IReadOnlyList<string> Modifiers);
