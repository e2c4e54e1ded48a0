using System.ComponentModel.DataAnnotations;

namespace Solretor.Contracts;

/// Input for defining a counter till (no money; purely an identifier workers pick at checkout).
public sealed record CashRegisterRequest(
	[property: Required, MaxLength(40)] string Code,
	[property: Required, MaxLength(120)] string Name
);

public sealed record CashRegisterResponse(
	Guid Id,
	string Code,
	string Name,
	bool Active,
	Guid? OpenSessionId
);

/// <summary>
/// The nullable id lets Required reject an omitted register instead of accepting Guid.Empty; the
/// opening balance may be zero but not negative.
/// </summary>
public sealed record OpenCashSessionRequest(
	[property: Required] Guid? CashRegisterId,
	[property: Range(0, long.MaxValue)] long OpeningBalanceCents,
	[property: MaxLength(1000)] string? Notes = null
);
