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

public sealed record CashMovementResponse(
	Guid Id,
	string Kind,
	long AmountCents,
	Guid? PaymentId,
	string? Reason,
	DateTimeOffset CreatedAt
);

/// <summary>
/// One method of the close conference. A line that is not countable (courtesy) is reported but
/// never asked for.
/// </summary>
public sealed record ConferenceLine(
	string Method,
	long ExpectedCents,
	long? CountedCents,
	long? DifferenceCents,
	Guid? CategoryId,
	string? Name,
	bool Countable
);

/// <summary>The kind is SUPPLY, WITHDRAWAL or ADJUSTMENT; a movement always needs a reason.</summary>
public sealed record CashMovementRequest(
	[property: Required, MaxLength(30)] string Kind,
	[property: Range(1, long.MaxValue)] long AmountCents,
	[property: Required, MaxLength(400)] string Reason
);

public sealed record MethodCount(
	[property: Required] string Method,
	[property: Range(0, long.MaxValue)] long CountedCents,
	Guid? CategoryId = null
);

/// <summary>The drawer's count is the counted balance; the other methods come in Counts.</summary>
public sealed record CloseCashSessionRequest(
	[property: Range(0, long.MaxValue)] long CountedBalanceCents,
	[property: MaxLength(1000)] string? Notes = null,
	IReadOnlyList<MethodCount>? Counts = null
);
