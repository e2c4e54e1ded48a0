/*
 * Immutable error payload; per-field violations and extra details stay null unless supplied.
 */
namespace Solretor.Contracts;

public sealed record ApiErrorBody(
    string Code,
    string Message,
    int Status,
    string CorrelationId,
    DateTimeOffset Timestamp,
    IReadOnlyList<FieldViolation>? Violations = null,
    IReadOnlyDictionary<string, object?>? Details = null);
