using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace Solretor.Desktop.Controls;

/// <summary>
/// A bar whose width is a share of the space it is given, so a ratio can be
/// shown as a shape.
/// </summary>
public class ProportionalBar : Control
{
    public static readonly StyledProperty<double> FractionProperty =
        AvaloniaProperty.Register<ProportionalBar, double>(nameof(Fraction));

    public static readonly StyledProperty<IBrush?> FillProperty =
        AvaloniaProperty.Register<ProportionalBar, IBrush?>(nameof(Fill));

    public static readonly StyledProperty<IBrush?> StrokeProperty =
        AvaloniaProperty.Register<ProportionalBar, IBrush?>(nameof(Stroke));

    public static readonly StyledProperty<double> RadiusProperty =
        AvaloniaProperty.Register<ProportionalBar, double>(nameof(Radius), 3);

    /// <summary>A tiny share would vanish into its own outline and read the same as
    /// none at all; this keeps "none" and "tiny" apart.</summary>
    private const double MinimumVisible = 2;

    static ProportionalBar()
    {
        AffectsRender<ProportionalBar>(FractionProperty, FillProperty, StrokeProperty, RadiusProperty);
    }

    public double Fraction { get => GetValue(FractionProperty); set => SetValue(FractionProperty, value); }
    public IBrush? Fill { get => GetValue(FillProperty); set => SetValue(FillProperty, value); }
    public IBrush? Stroke { get => GetValue(StrokeProperty); set => SetValue(StrokeProperty, value); }
    public double Radius { get => GetValue(RadiusProperty); set => SetValue(RadiusProperty, value); }

    public override void Render(DrawingContext context)
    {
        // Values outside 0..1 are clamped; NaN is not turned into a number here.
        var fraction = Math.Clamp(Fraction, 0, 1);
        // Zero draws nothing at all, unlike the minimum width, so "none" remains visibly empty.
        if (fraction <= 0 || Bounds.Width <= 0) return;

        // For example 0.001 of a 300-wide bar is 0.3, which is raised to 2.
        var width = Math.Max(MinimumVisible, Bounds.Width * fraction);
        // Inset by half a pixel on each side, so a one-pixel outline falls on whole pixels and
        // stays inside the bounds.
        var rect = new Rect(0.5, 0.5, width - 1, Bounds.Height - 1);
        context.DrawRectangle(Fill, Stroke is null ? null : new Pen(Stroke), rect, Radius, Radius);
    }
}
