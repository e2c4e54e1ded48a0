/*
 * Immutable response records for management endpoints: a count of revoked sessions, and a catalog
 * where each product embeds its category name, variations and modifier groups, each group
 * embedding its options, with all money held as whole cents.
 */
using System.ComponentModel.DataAnnotations;

namespace Solretor.Contracts;

public sealed record RevokedSessionsResponse(int Revoked);

public sealed record CategoryResponse(Guid Id, string Name, int DisplayOrder, bool Active);
/// <summary>
/// The delta is a signed long count of cents, so it can be negative.
/// </summary>
public sealed record VariationResponse(Guid Id, string Name, long PriceDeltaCents, bool Active);
public sealed record OptionResponse(Guid Id, string Name, long PriceDeltaCents, bool Active);
public sealed record ModifierGroupResponse(
    Guid Id, string Name, int MinSelect, int MaxSelect,
    bool Required, IReadOnlyList<OptionResponse> Options);
public sealed record ProductResponse(
    Guid Id, Guid CategoryId, string CategoryName, string Sku, string Name,
    string? Description, long PriceCents, bool Available, Guid? ProductionStationId,
    IReadOnlyList<VariationResponse> Variations,
    IReadOnlyList<ModifierGroupResponse> ModifierGroups);
