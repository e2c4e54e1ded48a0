/*
 * Immutable records carrying table-map rows, table definitions and production stations, compared
 * by value.
 */
namespace Solretor.Contracts;

/// <summary>
/// Session fields are nullable; the property target attaches WireValues to the generated Status
/// property.
/// </summary>
public sealed record TableMapEntry(
    Guid Id,
    string Code,
    string Label,
    Guid AreaId,
    string AreaName,
    int Seats,
    int DisplayOrder,
    bool Active,
    [property: WireValues(typeof(TableStatuses))] string Status,
    Guid? ServiceSessionId,
    long? ServiceSessionCode,
    string? SessionStatus,
    int? GuestCount,
    DateTimeOffset? OccupiedSince,
    long? TotalCents,
    bool Late,
    DateTimeOffset? CleaningSince,
    string? Section,
    bool Placed);

public sealed record TableResponse(
    Guid Id,
    Guid AreaId,
    string Code,
    string Label,
    int Seats,
    int DisplayOrder,
    bool Active);

/// <summary>
/// Shares the table's code, name, order and active fields, without area or seats.
/// </summary>
public sealed record ProductionStationResponse(
    Guid Id,
    string Code,
    string Name,
    int DisplayOrder,
    bool Active);
