/*
 * Defines two Avalonia attached properties, Header and Actions, each letting any Control carry
 * another Control; the static Get/Set pairs read and write them through the element's own property
 * store.
 */
using Avalonia;
using Avalonia.Controls;

namespace Solretor.Desktop.Controls;

public static class ShellChrome
{
    public static Control? GetHeader(Control element)
    {
        return element.GetValue(HeaderProperty);
    }

    public static void SetHeader(Control element, Control? value)
    {
        element.SetValue(HeaderProperty, value);
    }

    public static Control? GetActions(Control element)
    {
        return element.GetValue(ActionsProperty);
    }

    public static void SetActions(Control element, Control? value)
    {
        element.SetValue(ActionsProperty, value);
    }

    /// <summary>
    /// Owned by ShellChrome but attachable to any Control; unset values read back as null.
    /// </summary>
    public static readonly AttachedProperty<Control?> HeaderProperty =
        AvaloniaProperty.RegisterAttached<Control, Control?>("Header", typeof(ShellChrome));

    public static readonly AttachedProperty<Control?> ActionsProperty =
        AvaloniaProperty.RegisterAttached<Control, Control?>("Actions", typeof(ShellChrome));
}
