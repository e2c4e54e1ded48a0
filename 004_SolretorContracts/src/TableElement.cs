/*
 * Input record for one table on a floor plan, limited to positions from 0 to 20,000, sizes from 1
 * to 2000 and rotations from 0 to 359.
 */
using System.ComponentModel.DataAnnotations;

namespace Solretor.Contracts;

/// <summary>
/// Value fields are nullable under Required, so an omitted value fails validation instead of
/// becoming zero.
/// </summary>
public sealed record TableElement(
    Guid? TableId,
    [property: Required] Guid? AreaId,
    [property: Required, MaxLength(40)] string Code,
    [property: Required, MaxLength(120)] string Label,
    [property: Required, Range(1, 99)] int? Seats,
    [property: Required, WireValues(typeof(TableShapes))] string Shape,
    [property: Range(0, 20_000)] int? X,
    [property: Range(0, 20_000)] int? Y,
    [property: Required, Range(1, 2000)] int? Width,
    [property: Required, Range(1, 2000)] int? Height,
    [property: Required, Range(0, 359)] int? Rotation,
    [property: MaxLength(80)] string? Section = null);
