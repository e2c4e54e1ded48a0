/*
 * Production station input where Code and Name are required, and DisplayOrder and Active stay null
 * when omitted.
 */
using System.ComponentModel.DataAnnotations;

namespace Solretor.Contracts;

public sealed record ProductionStationRequest(
    [property: Required][property: MaxLength(40)] string Code,
    [property: Required][property: MaxLength(120)] string Name,
    int? DisplayOrder = null,
    bool? Active = null);
