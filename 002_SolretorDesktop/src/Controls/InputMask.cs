using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;
using Solretor.Desktop.Services;

namespace Solretor.Desktop.Controls;

/// <summary>
/// Numeric entry that edits like a cash register rather than like free text.
///
/// The number fills in from the right as digit by digit is entered, and the minus
/// key toggles the sign rather than leaving that to a separate control.
///
/// Written as an attached behaviour rather than a TextBox subclass so every numeric
/// field chooses its shape in XAML.
/// </summary>
public static class InputMask
{
    /// <summary>
    /// Attached to TextBox only; MaskKind.None is the default and leaves the box as ordinary free
    /// text.
    /// </summary>
    public static readonly AttachedProperty<MaskKind> KindProperty =
        AvaloniaProperty.RegisterAttached<TextBox, MaskKind>(
            "Kind", typeof(InputMask), MaskKind.None);

    /// <summary>
    /// Shared across every masked box, which is sound only while all writes happen on the UI
    /// thread.
    /// </summary>
    private static bool _writing;

    static InputMask()
    {
        KindProperty.Changed.AddClassHandler<TextBox>(OnKindChanged);
    }

    public static MaskKind GetKind(TextBox element) => element.GetValue(KindProperty);
    public static void SetKind(TextBox element, MaskKind value) => element.SetValue(KindProperty, value);

    private static void OnKindChanged(TextBox box, AvaloniaPropertyChangedEventArgs e)
    {
        // Always unhook first, so changing the kind several times never stacks duplicate handlers
        // on one box.
        box.RemoveHandler(InputElement.TextInputEvent, OnTextInput);
        box.RemoveHandler(InputElement.KeyDownEvent, OnKeyDown);
        box.PropertyChanged -= OnPropertyChanged;
        if (GetKind(box) == MaskKind.None) return;

        // Tunneling (not bubbling) so the mask decides before TextBox ever sees the
        // character.
        box.AddHandler(InputElement.TextInputEvent, OnTextInput, RoutingStrategies.Tunnel);
        box.AddHandler(InputElement.KeyDownEvent, OnKeyDown, RoutingStrategies.Tunnel);

        // Text set from the outside — a default, a binding, a calculation's result —
        // is always coerced to a shape the mask could have produced.
        box.PropertyChanged += OnPropertyChanged;
        // Not forced, so a value that is already in shape is not rewritten and the caret stays
        // where it is.
        Write(box, NumericMask.Coerce(GetKind(box), box.Text), force: false);
    }

    private static void OnTextInput(object? sender, TextInputEventArgs e)
    {
        if (sender is not TextBox box || string.IsNullOrEmpty(e.Text)) return;
        // Marked handled before any check, so even refused characters never reach the TextBox.
        e.Handled = true;

        var kind = GetKind(box);
        // Selecting the whole number and keying digits is an overtype, so it starts
        // over instead of appending to the old value.
        var text = WholeSelected(box) ? "" : box.Text;

        foreach (char c in e.Text)
        {
            var next = char.IsAsciiDigit(c) ? NumericMask.Type(kind, text, c)
                     : c == '-'             ? NumericMask.ToggleSign(kind, text)
                     : null;                      // letters, ".", "," — refused outright
            // A null result keeps the previous text, so a rejected character in a pasted run is
            // skipped while the rest still applies.
            text = next ?? text;
        }

        // Forced, so the caret is parked at the end even when the text came out unchanged.
        Write(box, text, force: true);
    }

    private static void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (sender is not TextBox box) return;
        // BackSpace has no TextInput, and Delete forward has no sensible meaning in a
        // right-aligned amount, so both go the other way: one digit off the right edge.
        if (e.Key is not (Key.Back or Key.Delete) || e.KeyModifiers != KeyModifiers.None)
            return;

        e.Handled = true;
        // With everything selected, erasing clears the field rather than taking one digit off.
        var text = WholeSelected(box) ? "" : NumericMask.Erase(GetKind(box), box.Text);
        Write(box, text, force: true);
    }

    private static void OnPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        // The coercion below writes Text itself, which would re-enter through here.
        if (_writing) return;
        if (sender is not TextBox box || e.Property != TextBox.TextProperty) return;
        // Not forced: after coercion the text usually equals the current value, and rewriting it
        // then would only move the caret.
        Write(box, NumericMask.Coerce(GetKind(box), box.Text));
    }

    private static bool WholeSelected(TextBox box)
    {
        var length = box.Text?.Length ?? 0;
        var start = System.Math.Min(box.SelectionStart, box.SelectionEnd);
        var end = System.Math.Max(box.SelectionStart, box.SelectionEnd);
        // An empty box never counts as wholly selected, so typing into it follows the normal path.
        return length > 0 && start == 0 && end == length;
    }

    /// <summary>
    /// Replaces the value and parks the caret at the end — left entry has no notion
    /// of editing in the middle, so there is nowhere else worth leaving it.
    /// </summary>
    private static void Write(TextBox box, string? text, bool force = false)
    {
        // A null from the mask means "no change".
        if (text is null || (!force && text == box.Text)) return;

        _writing = true;
        try
        {
            // The flag is held across all three assignments because each one raises
            // PropertyChanged.
            box.Text = text;
            box.CaretIndex = text.Length;
            box.SelectionStart = box.SelectionEnd = text.Length;
        }
        finally
        {
            // Cleared in finally, so an exception cannot leave coercion switched off for every
            // box.
            _writing = false;
        }
    }
}
