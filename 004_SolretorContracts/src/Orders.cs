/*
 * Request and response records for orders, whose DataAnnotations attributes let a validator reject
 * bad input before it is used.
 */
using System.ComponentModel.DataAnnotations;

namespace Solretor.Contracts;

/// <summary>
/// Required sits on a nullable Guid so that an omitted session id arrives as null and fails
/// validation.
/// </summary>
public sealed record CreateOrderRequest(
    [property: Required] Guid? ServiceSessionId,
    Guid? TabId = null,
    [property: MaxLength(1000)] string? Notes = null,
    IReadOnlyList<AddItemRequest>? Items = null);

/// <summary>
/// Quantity is a plain int, so an omitted value defaults to 0 and fails the 1 to 999 range.
/// </summary>
public sealed record AddItemRequest(
    [property: Required] Guid? ProductId,
    [property: Range(1, 999)] int Quantity,
    Guid? ProductVariationId = null,
    IReadOnlyList<Guid>? ModifierOptionIds = null,
    Guid? TabId = null,
    [property: MaxLength(500)] string? Notes = null);

public sealed record UpdateItemRequest(
    [property: Range(1, 999)] int Quantity,
    [property: MaxLength(500)] string? Notes = null);

public sealed record MoveItemRequest([property: Required] Guid? TabId);

public sealed record CancelRequest([property: Required, MaxLength(400)] string Reason);

/// <summary>
/// The price delta is a count of cents held in a long.
/// </summary>
public sealed record ItemModifierResponse(
    string GroupName,
    string OptionName,
    long PriceDeltaCents);
