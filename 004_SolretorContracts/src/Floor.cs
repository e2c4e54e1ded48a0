using System.ComponentModel.DataAnnotations;

namespace Solretor.Contracts;

/// <summary>
/// A non-seatable structural element on a floor plan — a wall, bar, etc.
/// </summary>
public sealed record StructureElement(
    [property: Required][property: MaxLength(64)] string Id,
    [property: Required][property: WireValues(typeof(StructureKinds))] string Kind,
    [property: Required] Guid? AreaId,
    [property: Required][property: Range(0, 20000)] int? X,
    [property: Required][property: Range(0, 20000)] int? Y,
    [property: Required][property: Range(1, 4_000)] int? Width,
    [property: Required][property: Range(1, 4_000)] int? Height,
    [property: Required][property: Range(0, 359)] int? Rotation,
    [property: MaxLength(60)] string? Label = null);

/// <summary>
/// The full floor plan as one save — read (floor-plan/latest), written
/// (floor-plan) and carried by the signed run config.
/// </summary>
public sealed record FloorPlanDocument(
    [property: Required][property: MaxLength(500)] IReadOnlyList<TableElement> Tables,
    [property: Required][property: MaxLength(500)] IReadOnlyList<StructureElement> Structures);

/// <summary>
/// The persistence façade's response for a floor plan — the latest version
/// (draft the host is editing, or published) with its metadata.
/// </summary>
public sealed record FloorPlanResponse(
    IReadOnlyList<TableElement> Tables,
    IReadOnlyList<StructureElement> Structures,
    bool Draft,
    DateTimeOffset? DraftSavedAt,
    DateTimeOffset? PublishedAt,
    IReadOnlyList<Guid> LiveTableIds);

/// <summary>
/// The simulation floor layout (sim-plan §3.2) — consumed by the admin
/// (which floors exist), the guest surface and the simulation (tables with
/// floor levels and area labels).
/// </summary>
public sealed record FloorLayoutResponse(
    IReadOnlyList<FloorLevelResponse> Floors,
    IReadOnlyList<AreaResponse> Areas,
    IReadOnlyList<TableElement> Tables,
    IReadOnlyList<StructureElement> Structures,
    DateTimeOffset? PublishedAt);
