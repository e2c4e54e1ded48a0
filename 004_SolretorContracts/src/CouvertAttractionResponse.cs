namespace Solretor.Contracts;

/// <summary>Artista programado con su propio importe de cubierto y horario.</summary>
public sealed record CouvertAttractionResponse(
    Guid Id,
    DateOnly PerformsOn,
    string Name,
    string StartsAt,
    string EndsAt,
    long AmountCents,
    bool Active);
