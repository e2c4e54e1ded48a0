namespace Solretor.ServiceDefaults;

/// <summary>
/// Correlation container per request. Recovers or generates and propagates
/// the <c>X-Correlation-Id</c> header for distributed tracing and error logging
/// across the stack.
/// </summary>
public sealed class CorrelationId
{
    public const string Header = "X-Correlation-Id";

    /// <summary>
    /// Each instance starts with a fresh GUID, so Value is never blank even when no header arrives.
    /// </summary>
    public string Value { get; private set; } = Guid.NewGuid().ToString();

    // Lenient on purpose: any non-blank header is accepted without canonicalization,
    // truncated to 64 characters, for interop with proxies/LB.
    internal void Set(string value)
    {
        // A blank or whitespace header keeps the generated id instead of replacing it.
        if (string.IsNullOrWhiteSpace(value)) return;
        // A 100-character header keeps its first 64 characters.
        Value = value.Length > 64 ? value[..64] : value;
    }
}
