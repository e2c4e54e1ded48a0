namespace Solretor.Desktop.Controls;

/// <summary>
/// Tells a barcode scanner from a person at the keyboard by timing alone. A keyboard-wedge scanner
/// types its digits a few milliseconds apart and ends with Enter; no person types that fast. Digits
/// are held back while they keep arriving within the gap; a slower digit means a person is typing,
/// so what was held is handed back to be typed normally.
/// Times are monotonic timestamps (<see cref="System.Diagnostics.Stopwatch.GetElapsedTime(long)"/>).
/// </summary>
public sealed class ScanBuffer
{
    /// <summary>
    /// The longest pause between two characters of one scan. Scanners send a character every
    /// 5–20 ms; fast typists need 60 ms or more between keys.
    /// </summary>
    public static readonly TimeSpan DefaultGap = TimeSpan.FromMilliseconds(50);

    /// <summary>Comanda numbers fit an int; a longer code is not a comanda.</summary>
    private const int MaxDigits = 9;

    private readonly TimeSpan _gap;
    private readonly System.Text.StringBuilder _held = new();
    private TimeSpan _lastAt;

    public ScanBuffer(TimeSpan gap) => _gap = gap;

    public bool IsHolding => _held.Length > 0;

    /// <summary>
    /// Holds the digits of <paramref name="text"/>. Returns what must be given back to the focused
    /// control: the earlier held digits when this one came too late to be part of the same scan, or
    /// null when nothing is given back.
    /// </summary>
    public string? Hold(string text, TimeSpan now)
    {
        string? giveBack = null;
        if (IsHolding && now - _lastAt > _gap)
        {
            giveBack = Release();
        }

        _held.Append(text);
        _lastAt = now;
        return giveBack;
    }

    /// <summary>Empties the buffer, returning what it held (null when it held nothing).</summary>
    public string? Release()
    {
        if (!IsHolding)
        {
            return null;
        }

        var text = _held.ToString();
        _held.Clear();
        return text;
    }

    /// <summary>
    /// Enter arrived: when it follows the held digits within the gap, they were a scan and their
    /// number is returned (the buffer empties). Otherwise null, and the buffer is left for the
    /// caller to release.
    /// </summary>
    public int? Complete(TimeSpan now)
    {
        if (!IsHolding || now - _lastAt > _gap || _held.Length > MaxDigits
            || !int.TryParse(_held.ToString(), System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out var number))
        {
            return null;
        }

        _held.Clear();
        return number;
    }
}
