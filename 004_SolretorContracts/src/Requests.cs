/*
 * Records carrying tab and numbered comanda data between client and server, with DataAnnotations
 * attributes setting the length and range limits that validation checks.
 */
using System.ComponentModel.DataAnnotations;

namespace Solretor.Contracts;

/// <summary>
/// Only a masked document is returned, unlike the raw Document accepted in ComandaCustomerRequest.
/// </summary>
public sealed record TabResponse(
    Guid Id,
    string Label,
    string Kind,
    string Status,
    DateTimeOffset CreatedAt,
    int? CardNumber = null,
    string? CustomerName = null,
    string? CustomerPhone = null,
    string? CustomerDocumentMasked = null
);

public sealed record ComandaCustomerRequest(
    [property: MaxLength(120)] string? Name = null,
    [property: MaxLength(30)] string? Phone = null,
    [property: MaxLength(20)] string? Document = null
);

public sealed record OpenComandaRequest(
    [property: Range(1, 99999)] int Number,
    Guid? ServiceSessionId = null,
    Guid? TableId = null,
    [property: MaxLength(120)] string? Label = null,
    ComandaCustomerRequest? Customer = null
);

/// <summary>
/// Required rejects a null list but accepts an empty one.
/// </summary>
public sealed record ComandaBoardResponse(
    int? First,
    int? Last,
    [property: Required] IReadOnlyList<int> Free,
    [property: Required] IReadOnlyList<ComandaResponse> InUse
);

/// <summary>
/// Range passes null, so either bound may be left out.
/// </summary>
public sealed record ComandaRangeRequest(
    [property: Range(1, 99999)] int? First = null,
    [property: Range(1, 99999)] int? Last = null
);

public sealed record ComandaRangeResponse(int? First, int? Last);
