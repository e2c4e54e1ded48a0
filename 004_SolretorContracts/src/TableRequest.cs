/*
 * Table input where AreaId is nullable so Required can reject a missing area, and a null Seats
 * skips the 1 to 99 check.
 */
using System.ComponentModel.DataAnnotations;

namespace Solretor.Contracts;

public sealed record TableRequest(
    [property: Required] Guid? AreaId,
    [property: Required][property: MaxLength(40)] string Code,
    [property: MaxLength(120)] string? Label = null,
    [property: Range(1, 99)] int? Seats = null,
    int? DisplayOrder = null,
    bool? Active = null);
