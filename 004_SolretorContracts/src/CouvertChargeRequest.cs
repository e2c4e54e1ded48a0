using System.ComponentModel.DataAnnotations;

namespace Solretor.Contracts;

/// <summary>Ajuste de cuánta mesa paga o si está exenta (body.waived = true).</summary>
public sealed record CouvertChargeRequest(
    [property: Range(0, 200)] int? People = null,
    [property: Range(0, 200)] int? ExemptPeople = null,
    bool? Waived = null,
    [property: MaxLength(400)] string? Reason = null);
