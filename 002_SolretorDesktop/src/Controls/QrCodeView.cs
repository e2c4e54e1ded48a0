using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace Solretor.Desktop.Controls;

/// <summary>
/// Draws a QR module matrix ('1' = dark) as vectors, quiet zone included. Vectors
/// rather than a bitmap so a large render can be captured without pixelation or
/// antialiasing blur.
/// </summary>
public sealed class QrCodeView : Control
{
    public static readonly StyledProperty<IReadOnlyList<string>?> ModulesProperty =
        AvaloniaProperty.Register<QrCodeView, IReadOnlyList<string>?>(nameof(Modules));

    /// <summary>
    /// Counted in modules on every side, so the white margin grows together with the module size.
    /// </summary>
    public const int QuietZone = 4;

    static QrCodeView()
    {
        AffectsRender<QrCodeView>(ModulesProperty);
        // Registered for measure as well, although the measured size does not change with the
        // matrix.
        AffectsMeasure<QrCodeView>(ModulesProperty);
    }

    public IReadOnlyList<string>? Modules
    {
        get => GetValue(ModulesProperty);
        set => SetValue(ModulesProperty, value);
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        // Square regardless of what the parent allows, so modules stay uniform.
        var side = Math.Min(
            double.IsInfinity(availableSize.Width) ? 240 : availableSize.Width,
            double.IsInfinity(availableSize.Height) ? 240 : availableSize.Height);
        return new Size(side, side);
    }

    public override void Render(DrawingContext context)
    {
        var side = Math.Min(Bounds.Width, Bounds.Height);
        // The white background is drawn even with no modules, so an empty view shows a blank
        // square.
        context.FillRectangle(Brushes.White, new Rect(0, 0, side, side));

        var modules = Modules;
        if (modules is not { Count: > 0 }) return;

        // The matrix is taken as square: the row count serves as the width as well.
        var count = modules.Count + QuietZone * 2;
        // Floored to whole units for crisp edges; for example side 240 and 25 rows gives 33 units,
        // so a unit of 7 and 9 spare pixels.
        var unit = Math.Max(1, Math.Floor(side / count));
        // In that example the origin is (240 - 231) / 2 + 28 = 32.5, which centres the spare
        // space.
        var origin = (side - unit * count) / 2 + unit * QuietZone;
        for (var row = 0; row < modules.Count; row++)
        {
            var line = modules[row];
            for (var column = 0; column < line.Length; column++)
                if (line[column] == '1')
                    context.FillRectangle(Brushes.Black,
                        new Rect(origin + column * unit, origin + row * unit, unit, unit));
        }
    }
}
