/*
 * Request body for an attraction with its own couvert amount and hours, checked by data-annotation
 * attributes.
 */
using System.ComponentModel.DataAnnotations;

namespace Solretor.Contracts;

/// <summary>
/// PerformsOn is nullable so Required can reject an omitted date, AmountCents cannot be negative,
/// and Active defaults to true.
/// </summary>
public sealed record CouvertAttractionRequest(
    [property: Required] DateOnly? PerformsOn,
    [property: Required, MaxLength(200)] string Name,
    [property: Required] string StartsAt,
    [property: Required] string EndsAt,
    [property: Range(0, long.MaxValue)] long AmountCents,
    bool Active = true);
