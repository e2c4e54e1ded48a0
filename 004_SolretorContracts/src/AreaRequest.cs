/*
 * Input for an area: required name of at most 120 characters, plus optional order, active flag and
 * floor-level link, each defaulting to null.
 */
using System.ComponentModel.DataAnnotations;

namespace Solretor.Contracts;

public sealed record AreaRequest(
    [property: Required][property: MaxLength(120)] string Name,
    int? DisplayOrder = null,
    bool? Active = null,
    Guid? FloorLevelId = null);
