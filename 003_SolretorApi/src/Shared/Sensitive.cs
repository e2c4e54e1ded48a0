namespace Solretor.Api.Shared;

/// <summary>
/// Masks personal data before it goes where plaintext must not (audit snapshots, logs). The
/// masked form keeps only the tail, enough for a person to tell two values apart ("•••••••8888")
/// but not to recover the value.
/// </summary>
public static class Sensitive
{
    private const char Hidden = '•';

    /// <summary>
    /// Null stays null and blank stays as it is, so "no value" and "a value" remain
    /// distinguishable in an audit diff. Values of up to four characters are hidden whole; longer
    /// ones show their last quarter, at most four characters.
    /// </summary>
    public static string? Mask(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return value;
        }

        var text = value.Trim();
        var visible = text.Length <= 4 ? 0 : Math.Min(4, text.Length / 4);
        return new string(Hidden, text.Length - visible) + text[^visible..];
    }
}
