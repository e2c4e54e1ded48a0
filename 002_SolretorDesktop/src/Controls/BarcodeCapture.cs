using System.Diagnostics;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Solretor.Desktop.Services;

namespace Solretor.Desktop.Controls;

/// <summary>
/// Catches a barcode scan on a top-level window, wherever focus currently is.
///
/// A scanner is a keyboard. Unattached, its digits and its Enter hit the focused Button (Enter
/// clicks it) and whatever TextBox is focused (the digits are typed into the field) — measured.
/// Attached, digits are held back until Enter completes the scan; anything else hands what is held
/// back verbatim so normal typing is untouched.
/// </summary>
public sealed class BarcodeCapture
{
    private readonly TopLevel _top;
    private readonly Func<bool> _enabled;
    private readonly Action<int> _scanned;
    /// <summary>
    /// Note: the hold gap and the timer interval both derive from DefaultGap; the timer runs at
    /// twice the gap.
    /// </summary>
    private readonly ScanBuffer _buffer = new(ScanBuffer.DefaultGap);
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// Set while held text is replayed, so the handlers ignore that replayed input instead of
    /// capturing it again.
    /// </summary>
    private bool _replaying;

    private BarcodeCapture(TopLevel top, Func<bool> enabled, Action<int> scanned)
    {
        _top = top;
        _enabled = enabled;
        _scanned = scanned;
        _timer = new DispatcherTimer { Interval = ScanBuffer.DefaultGap * 2 };
        // When no key arrives in time, the held digits are handed back as ordinary typing.
        _timer.Tick += (_, _) => GiveBack(_buffer.Release());
        // Tunnel routing runs these handlers before the focused control sees the input.
        top.AddHandler(InputElement.TextInputEvent, OnTextInput, RoutingStrategies.Tunnel, handledEventsToo: false);
        top.AddHandler(InputElement.KeyDownEvent, OnKeyDown, RoutingStrategies.Tunnel, handledEventsToo: false);
    }

    /// <param name="enabled">Checked per keystroke, so walking away from the work page stops the capture.</param>
    /// <param name="scanned">The full code. Called at most once per scan, on the UI thread.</param>
    public static BarcodeCapture Attach(TopLevel top, Func<bool> enabled, Action<int> scanned) =>
        new(top, enabled, scanned);

    private static TimeSpan Now => Stopwatch.GetElapsedTime(0);

    private void OnTextInput(object? sender, TextInputEventArgs e)
    {
        // Replayed text and input arriving while capture is disabled pass straight through.
        if (_replaying || string.IsNullOrEmpty(e.Text) || !_enabled()) return;

        // Only pure-digit text is ever held back; anything else releases what is held.
        if (!e.Text.All(char.IsAsciiDigit)) { GiveBack(_buffer.Release()); return; }

        // Handled stops the digits from reaching the focused control; whatever Hold returns is
        // given back.
        e.Handled = true;
        GiveBack(_buffer.Hold(e.Text, Now));
        _timer.Stop();
        // Each digit restarts the timer, so release happens only after input goes quiet.
        _timer.Start();
    }

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        // Key-downs are looked at only while digits are held back.
        if (_replaying || !_buffer.IsHolding) return;

        // The key-downs that come with a scan's own characters (digits, numpad digits, Shift)
        // pass through untouched. Enter completes the held scan; any other key mid-hold means a
        // human reached the keyboard, so what is held back is given back and their key lands normally.
        if ((e.Key >= Key.D0 && e.Key <= Key.D9)
            || (e.Key >= Key.NumPad0 && e.Key <= Key.NumPad9)
            || e.Key is Key.LeftShift or Key.RightShift)
        { return; }

        // Complete returns null when the hold does not count as a scan; Enter then falls through
        // to a release and reaches the control normally.
        if (e.Key == Key.Enter && _buffer.Complete(Now) is { } code)
        {
            _timer.Stop();
            e.Handled = true;
            _scanned(code);
            return;
        }

        _timer.Stop();
        GiveBack(_buffer.Release());
    }

    private void GiveBack(string? typed)
    {
        // With nothing focused, or a focus that is not Interactive, the given-back text is
        // dropped.
        if (typed is null || _top.FocusManager?.GetFocusedElement() is not Interactive focus) return;
        _replaying = true;
        // The finally clears the flag even if a handler throws, so capture cannot get stuck off.
        try { focus.RaiseEvent(new TextInputEventArgs { RoutedEvent = InputElement.TextInputEvent, Text = typed, Source = focus }); }
        finally { _replaying = false; }
    }
}
