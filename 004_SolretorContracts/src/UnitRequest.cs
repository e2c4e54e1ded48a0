using System.ComponentModel.DataAnnotations;

namespace Solretor.Contracts;

/// <summary>Body for create/update.</summary>
public sealed record UnitRequest(
    [property: Required]
    [property: MaxLength(64)]
    [property: RegularExpression("^[a-z0-9][a-z0-9-]{1,62}[a-z0-9]$")]
    string Slug,

    [property: Required]
    [property: MaxLength(200)]
    string Name,

    [property: MaxLength(64)] string? Timezone = null,
    [property: MinLength(3), MaxLength(3)] string? Currency = null,

    [property: Range(typeof(decimal), "0", "1")] decimal? ServiceFeeRate = null);
