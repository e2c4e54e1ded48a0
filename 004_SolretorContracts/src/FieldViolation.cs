namespace Solretor.Contracts;

/// <summary>
/// One validation failure: the offending field and its message.
/// </summary>
public sealed record FieldViolation(string Field, string Message);
