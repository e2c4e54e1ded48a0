using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;

namespace Solretor.Desktop.Controls;

/// A row of the metadata ledger: a mono label in a fixed column and a
/// value that takes the rest, laid out by its theme. The
/// state it draws comes from properties, never from anything inside — a
/// listing's divider is the FieldList's doing, and `IsWarning` is a condition
/// the caller computed.
public class FieldRow : TemplatedControl
{
    public static readonly StyledProperty<string?> LabelProperty =
        AvaloniaProperty.Register<FieldRow, string?>(nameof(Label));

    public static readonly StyledProperty<string?> ValueProperty =
        AvaloniaProperty.Register<FieldRow, string?>(nameof(Value));

    public static readonly StyledProperty<bool> IsWarningProperty =
        AvaloniaProperty.Register<FieldRow, bool>(nameof(IsWarning));

    /// <summary>
    /// The `:warning` pseudo-class follows the property on every change, so theme styles can key on
    /// it without binding to the value.
    /// </summary>
    static FieldRow()
        => IsWarningProperty.Changed.AddClassHandler<FieldRow>((row, e) =>
            row.PseudoClasses.Set(":warning", e.GetNewValue<bool>()));

    /// Written by a list the row is a member of: `:listed` always, and the
    /// hairline (`:divided`) on every member but the last.
    internal void PlaceInList(bool divided)
    {
        // Nothing here ever clears `:listed`; a row taken out of a list keeps it until replaced.
        PseudoClasses.Set(":listed", true);
        // Set every measure, so a row that stops being last gains its divider again.
        PseudoClasses.Set(":divided", divided);
    }

    public string? Label
    {
        get => GetValue(LabelProperty);
        set => SetValue(LabelProperty, value);
    }

    public string? Value
    {
        get => GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    public bool IsWarning
    {
        get => GetValue(IsWarningProperty);
        set => SetValue(IsWarningProperty, value);
    }
}
