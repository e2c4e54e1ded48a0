/*
 * Defines an immutable response record describing a comanda, its tab and its service session.
 */
namespace Solretor.Contracts;

/// <summary>
/// CustomerName is optional and defaults to null.
/// </summary>
public sealed record ComandaResponse(
    int Number,
    Guid TabId,
    string Label,
    Guid ServiceSessionId,
    long SessionCode,
    [property: WireValues(typeof(SessionKinds))] string SessionKind,
    string SessionStatus,
    IReadOnlyList<string> Tables,
    long ConsumedCents,
    long DraftCents,
    DateTimeOffset OpenedAt,
    string? CustomerName = null);
