namespace Solretor.ServiceDefaults;

/// <summary>
/// Known unique-index <c>constraint → (column, code)</c> pairs.
/// </summary>
public sealed record ErrorCatalog(
    IReadOnlyDictionary<string, (string Column, string Code)> KnownConstraints,
    Action<string>? Recorded = null);
