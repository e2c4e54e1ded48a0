/*
 * Area as returned; order and active flag are non-nullable here, and only the floor-level link may
 * be null.
 */
namespace Solretor.Contracts;

public sealed record AreaResponse(
    Guid Id,
    string Name,
    int DisplayOrder,
    bool Active,
    Guid? FloorLevelId = null);
