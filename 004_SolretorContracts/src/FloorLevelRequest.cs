/*
 * Input for a floor level: required name of at most 60 characters, with optional order and active
 * flag defaulting to null.
 */
using System.ComponentModel.DataAnnotations;

namespace Solretor.Contracts;

public sealed record FloorLevelRequest(
    [property: Required][property: MaxLength(60)] string Name,
    int? DisplayOrder = null,
    bool? Active = null);
