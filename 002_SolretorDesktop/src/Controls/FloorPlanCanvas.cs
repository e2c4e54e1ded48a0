/*
 * Draws a floor plan of shapes onto the control and turns pointer gestures on it into calls on the
 * host. Everything is laid out in design units and mapped to the screen by one uniform scale plus
 * a fixed inset; painting, hit-testing and the ToScreen/ToPlan conversions all go through
 * ScaleFor. A press records the design-space point and the shape under it, moves report offsets
 * from that point, and a release closes the gesture. State for one gesture lives in the four
 * fields at the end, and a release clears them.
 */
using System;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.TextFormatting;
using Solretor.Desktop.ViewModels;

namespace Solretor.Desktop.Controls;

/// The shop's floor plan, drawn — Tables and the things around them (walls,
/// zones, doors, the bar, stations) — with hit-testing for its gestures: a
/// tap opens a table; in editing mode a press selects a shape, a drag moves
/// it and the corner handle resizes it. Viewing a plan hands taps straight
/// to the tables.
public class FloorPlanCanvas : Control
{
    public static readonly StyledProperty<PlanScene?> SceneProperty =
        AvaloniaProperty.Register<FloorPlanCanvas, PlanScene?>(nameof(Scene));

    public static readonly StyledProperty<IPlanCanvasHost?> HostProperty =
        AvaloniaProperty.Register<FloorPlanCanvas, IPlanCanvasHost?>(nameof(Host));

    public PlanScene? Scene
    {
        get => GetValue(SceneProperty);
        set => SetValue(SceneProperty, value);
    }

    public IPlanCanvasHost? Host
    {
        get => GetValue(HostProperty);
        set => SetValue(HostProperty, value);
    }

    /// <summary>
    /// Inset is the screen margin round the plan, and HandleSize is the resize handle's side in
    /// screen pixels. TapSlop is compared against deltas already in design units, so at scale 0.5
    /// it spans 2 screen pixels.
    /// </summary>
    const double Inset = 16;
    const double HandleSize = 12;
    const double TapSlop = 4;
    const double MinScale = 0.25;
    const double MaxScale = 1.6;

    static readonly IBrush Paper = Brush.Parse("#FAF8F5");
    static readonly IBrush Ink = Brush.Parse("#211F1C");
    static readonly IBrush Soft = Brush.Parse("#57524B");     // captions you read
    static readonly IBrush Muted = Brush.Parse("#8A837A");    // signage
    static readonly IBrush GridDot = Brush.Parse("#E6E1DA");
    static readonly IBrush Accent = Brush.Parse("#7C4D9E");   // edit mode, the things you place

    // Zone tints, cycled by the shape's `Tint` so a zone keeps its colour as
    // the file owns it, not as a position in a menu.
    static readonly (IBrush Wash, IBrush Edge)[] Tints =
    {
        (Brush.Parse("#F3EEF8"), Brush.Parse("#D5C9EE")),
        (Brush.Parse("#E6F2EA"), Brush.Parse("#B9DCC7")),
        (Brush.Parse("#E5EEF8"), Brush.Parse("#BCD4EC")),
        (Brush.Parse("#FDF1DC"), Brush.Parse("#F0DCAE")),
        (Brush.Parse("#FBE9E7"), Brush.Parse("#F2C2BC")),
        (Brush.Parse("#F0F0F1"), Brush.Parse("#DCDCDF")),
    };

    // The families the rest of the app uses (AppStyles.axaml): IBM Plex is not embedded, and a face
    // that cannot be found throws while the plan is drawn.
    static readonly Typeface Sans =
        new(new FontFamily("fonts:Inter#Inter"), weight: FontWeight.SemiBold);
    static readonly Typeface Mono =
        new(new FontFamily("DejaVu Sans Mono, Consolas, fonts:Inter#Inter"), weight: FontWeight.Bold);

    /// <summary>
    /// Only Scene triggers a redraw; a new Host changes no pixels. Focusable lets a press call
    /// Focus(), and clipping keeps shapes past the bounds from painting outside the control.
    /// </summary>
    static FloorPlanCanvas()
    {
        AffectsRender<FloorPlanCanvas>(SceneProperty);
        FocusableProperty.OverrideDefaultValue<FloorPlanCanvas>(true);
        ClipToBoundsProperty.OverrideDefaultValue<FloorPlanCanvas>(true);
    }

    /// The scale that fits the design into the bounds with the margin round it.
    public double ScaleFor(Size size, PlanScene scene) =>
        Math.Clamp(Math.Min((size.Width - Inset * 2) / Math.Max(1, scene.Width),
                            (size.Height - Inset * 2) / Math.Max(1, scene.Height)),
            MinScale, MaxScale);

    /// A design-space position on screen — the painting and the placement of
    /// the interactive controls above the canvas are read off the same rule.
    public Point ToScreen(double x, double y)
    {
        // Scene may be null here, so the empty scene stands in to keep the scale defined.
        var scale = ScaleFor(Bounds.Size, Scene ?? PlanScene.Empty);
        return new Point(Inset + x * scale, Inset + y * scale);
    }

    Point ToPlan(Point screen)
    {
        var scale = ScaleFor(Bounds.Size, Scene ?? PlanScene.Empty);
        // Never divides by zero: the scale is clamped to at least 0.25. Example: at scale 0.5,
        // screen (116, 66) maps to design (200, 100).
        return new Point((screen.X - Inset) / scale, (screen.Y - Inset) / scale);
    }

    public override void Render(DrawingContext context)
    {
        // The paper fills the whole control in screen space before the transform, so the margin is
        // painted too.
        context.FillRectangle(Paper, new Rect(Bounds.Size));
        if (Scene is not { } scene)
            return;

        var scale = ScaleFor(Bounds.Size, scene);
        // Scale is applied first, then the inset translation, giving the same mapping as ToScreen.
        // Pen widths and font sizes inside are in design units and grow or shrink with the scale.
        using (context.PushTransform(
                   Matrix.CreateScale(scale, scale) * Matrix.CreateTranslation(Inset, Inset)))
        {
            if (scene.Editing)
                DrawGrid(context, scene);

            foreach (var shape in Ordered(scene.Shapes))
                DrawShape(context, shape, scene.Editing, scale);
        }
    }

    /// Zones underneath, then the decor, then the tables on top. Draw order
    /// and hit order agree.
    static System.Collections.Generic.IEnumerable<PlanShape> Ordered(System.Collections.Generic.IEnumerable<PlanShape> shapes) =>
        shapes.OrderBy(shape => shape.Kind switch
        {
            PlanShapeKind.Region => 0,
            PlanShapeKind.Table => 2,
            _ => 1,
        });

    static void DrawGrid(DrawingContext context, PlanScene scene)
    {
        // Dots fall every 40 design units, edges included because of the <=; each 2×2 square is
        // centred on its grid point.
        for (var x = 0.0; x <= scene.Width; x += 40)
        for (var y = 0.0; y <= scene.Height; y += 40)
            context.FillRectangle(GridDot, new Rect(x - 1, y - 1, 2, 2));
    }

    static void DrawShape(DrawingContext context, PlanShape shape, bool editing, double scale)
    {
        // Width and height are raised to at least 1, so a zero-sized shape still draws.
        var rect = new Rect(shape.X, shape.Y, Math.Max(1, shape.Width), Math.Max(1, shape.Height));
        using IDisposable? _ = shape.Rotation != 0
            ? context.PushTransform(RotationAbout(rect, shape.Rotation))
            : null;

        switch (shape.Kind)
        {
            case PlanShapeKind.Region:
                // Example: a tint of 7 picks entry 1 of the six, and -2 picks entry 2.
                var (wash, edge) = Tints[Math.Abs(shape.Tint) % Tints.Length];
                context.DrawRectangle(wash,
                    new Pen(edge, 1.5), rect, 6, 6);
                if (shape.Title is { } zoneTitle)
                    DrawText(context, zoneTitle, Sans, 12, Soft,
                        new Point(rect.X + 10, rect.Y + 8), rect.Width - 20);
                break;

            case PlanShapeKind.Wall:
                context.DrawRectangle(Soft, null, rect, 1, 1);
                break;

            case PlanShapeKind.Door:
                context.DrawRectangle(Paper,
                    new Pen(Muted, 1.5, new DashStyle([4, 3], 0)), rect, 1, 1);
                DrawCentred(context, shape.Title, Sans, 10, Muted, rect, below: true);
                break;

            case PlanShapeKind.Bar:
                context.DrawRectangle(Brush.Parse("#E6E1DA"),
                    new Pen(Brush.Parse("#D3CCC2"), 1.5), rect, 4, 4);
                DrawCentred(context, shape.Title ?? "Bar", Sans, 11, Soft, rect);
                break;

            case PlanShapeKind.Station:
                context.DrawRectangle(Brush.Parse("#F3EEF8"),
                    new Pen(Accent, 1.5), rect, 4, 4);
                DrawCentred(context, shape.Title ?? "Estação", Sans, 10, Accent, rect);
                break;

            case PlanShapeKind.Table:
                var (tableWash, tableEdge, tableText) = ToneBrushes(shape.Tone);
                var body = new Pen(tableEdge, shape.IsSelected ? 3 : 1.5);
                if (shape.IsRound)
                    context.DrawEllipse(tableWash, body, rect);
                else
                    context.DrawRectangle(tableWash, body, rect, 6, 6);

                if (shape.IsSelected)
                {
                    var ring = rect.Inflate(4);
                    if (shape.IsRound)
                        context.DrawEllipse(null, new Pen(Ink, 2), ring);
                    else
                        context.DrawRectangle(null, new Pen(Ink, 2), ring, 8, 8);
                }

                // A subtitle is drawn only when the table is at least 44 units tall. Example: at
                // height 60 the title is centred in the top 48 units and the subtitle in the band
                // from 32 to 60.
                var hasSubtitle = shape.Subtitle is not null && rect.Height >= 44;
                var titleArea = hasSubtitle ? rect.WithHeight(rect.Height - HandleSize) : rect;
                DrawCentred(context, shape.Title, Mono, 13, tableText, titleArea);
                if (hasSubtitle)
                    DrawCentred(context, shape.Subtitle!, Sans, 9.5, tableText,
                        new Rect(rect.X, rect.Y + rect.Height / 2 + 2, rect.Width, rect.Height / 2 - 2));
                break;
        }

        // This outline's width is divided by the scale so it stays about 2 screen pixels at any
        // zoom; tables already show their own selection ring.
        if (editing && shape.IsSelected && shape.Kind != PlanShapeKind.Table)
            context.DrawRectangle(null, new Pen(Ink, 2 / Math.Max(scale, 0.1)), rect.Inflate(3), 4, 4);

        if (editing && shape.IsSelected)
        {
            // The resize handle, bottom-right — drag the corner of a
            // selection to size it.
            var size = HandleSize / scale;
            // Dividing by the scale keeps the handle 12 screen pixels wide whatever the zoom;
            // OnHandle uses the same size for its hit box.
            context.DrawRectangle(Accent, new Pen(Brushes.White, 1 / scale),
                new Rect(rect.Right - size / 2, rect.Bottom - size / 2, size, size), 2 / scale, 2 / scale);
        }
    }

    /// The table's surface, edge and ink per tone.
    static (IBrush Wash, IBrush Edge, IBrush Text) ToneBrushes(PlanTone tone) => tone switch
    {
        PlanTone.Free => (Brush.Parse("#E6F2EA"), Brush.Parse("#16794A"), Brush.Parse("#16794A")),
        PlanTone.Occupied => (Brush.Parse("#E5EEF8"), Brush.Parse("#1C4F8A"), Brush.Parse("#1C4F8A")),
        PlanTone.AwaitingPayment => (Brush.Parse("#FDF1DC"), Brush.Parse("#8A5A00"), Brush.Parse("#8A5A00")),
        PlanTone.Late => (Brush.Parse("#FBE9E7"), Brush.Parse("#A12A1E"), Brush.Parse("#A12A1E")),
        PlanTone.Cleaning => (Brush.Parse("#EFEAF9"), Brush.Parse("#5B3E96"), Brush.Parse("#5B3E96")),
        PlanTone.Inactive => (Brush.Parse("#F0F0F1"), Brush.Parse("#DCDCDF"), Brush.Parse("#71717A")),
        _ => (Brushes.White, Brush.Parse("#D3CCC2"), Ink),
    };

    /// <summary>
    /// Moves the centre to the origin, rotates by the given degrees (converted to radians), and
    /// moves back, so a shape turns in place. HitTest and OnHandle pass the negated angle to carry
    /// a point into the shape's unrotated frame.
    /// </summary>
    static Matrix RotationAbout(Rect rect, int degrees)
    {
        var centre = rect.Center;
        return Matrix.CreateTranslation(-centre.X, -centre.Y)
            * Matrix.CreateRotation(degrees * Math.PI / 180)
            * Matrix.CreateTranslation(centre.X, centre.Y);
    }

    static void DrawCentred(DrawingContext context, string? text, Typeface face,
        double size, IBrush brush, Rect rect, bool below = false)
    {
        // Null or empty titles draw nothing, so callers can pass an optional title straight
        // through.
        if (string.IsNullOrEmpty(text))
            return;
        // Text width is never below 8 units, even on a very thin shape.
        var ft = Format(text, face, size, brush, Math.Max(8, rect.Width - 4));
        // Below places the text 2 units under the shape, which doors use; otherwise it is centred
        // on both axes.
        var at = below
            ? new Point(rect.Center.X - ft.Width / 2, rect.Bottom + 2)
            : new Point(rect.Center.X - ft.Width / 2, rect.Center.Y - ft.Height / 2);
        context.DrawText(ft, at);
    }

    static void DrawText(DrawingContext context, string text, Typeface face,
        double size, IBrush brush, Point origin, double maxWidth) =>
        context.DrawText(Format(text, face, size, brush, Math.Max(8, maxWidth)), origin);

    static FormattedText Format(string text, Typeface face, double size, IBrush brush, double maxWidth)
    {
        // Text is held to one line and trimmed with an ellipsis to the given width, so long titles
        // never spill out of their shape.
        var formatted = new FormattedText(text, CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight, face, size, brush)
        {
            MaxTextWidth = maxWidth,
            MaxLineCount = 1,
            Trimming = TextTrimming.CharacterEllipsis,
        };
        return formatted;
    }

    /// The shape under a design-space point — the topmost one, and in the
    /// viewing state only the things with something to do. Rotated shapes are
    /// tested in their own space.
    public PlanShape? HitTest(Point plan, bool editing)
    {
        if (Scene is not { } scene)
            return null;

        // Reversing the draw order tests tables first, then decor, then zones; within one kind the
        // later shape in the list wins, since OrderBy keeps the input order for equal keys. Zones
        // can be hit only while editing, and each box gets a 2-unit margin.
        return Ordered(scene.Shapes).Reverse()
            .FirstOrDefault(shape =>
                !(shape.Kind == PlanShapeKind.Region && !editing) &&
                new Rect(shape.X, shape.Y, shape.Width, shape.Height)
                    .Inflate(2).Contains(
                        shape.Rotation == 0
                            ? plan
                            : RotationAbout(new Rect(shape.X, shape.Y, shape.Width, shape.Height), -shape.Rotation)
                                .Transform(plan)));
    }

    /// The bottom-right resize handle of a selected shape.
    bool OnHandle(PlanShape shape, Point plan)
    {
        // The handle tolerance is ±size around the corner, twice the drawn half-width, in design
        // units derived from the current scale.
        var scale = ScaleFor(Bounds.Size, Scene ?? PlanScene.Empty);
        var rect = new Rect(shape.X, shape.Y, shape.Width, shape.Height);
        var local = shape.Rotation == 0
            ? plan
            : RotationAbout(rect, -shape.Rotation).Transform(plan);
        var size = HandleSize / scale;
        return Math.Abs(local.X - rect.Right) <= size && Math.Abs(local.Y - rect.Bottom) <= size;
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        // Only the left button starts a gesture, and nothing happens without both a host and a
        // scene.
        if (Host is null || Scene is null ||
            !e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            return;

        Focus();
        _pressedAt = ToPlan(e.GetPosition(this));
        _moved = false;
        var hit = HitTest(_pressedAt, Scene.Editing);
        if (hit is null)
        {
            _gesture = Gesture.None;
            _pressedKey = null;
            // A press on empty space is reported at once, and no gesture follows.
            Host.TapEmpty();
            return;
        }

        _pressedKey = hit.Key;
        if (!Scene.Editing)
        {
            // Viewing mode defers the tap to release, so a press that drifts past the slop never
            // opens a table; the pointer is not captured here.
            _gesture = Gesture.Tap;
            return;
        }
        // A press on the handle of an already selected shape resizes it; any other press in
        // editing mode drags, including on an unselected shape.
        _gesture = hit is { IsSelected: true } && OnHandle(hit, _pressedAt)
            ? Gesture.Resize
            : Gesture.Drag;
        // In editing mode the press itself selects through the host, before any movement.
        Host.Tap(hit.Key);
        e.Pointer.Capture(this);
        e.Handled = true;
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        if (_pressedKey is not { } key || Host is not { } host ||
            _gesture is Gesture.None or Gesture.Tap)
            return;

        var point = ToPlan(e.GetPosition(this));
        var dx = point.X - _pressedAt.X;
        var dy = point.Y - _pressedAt.Y;
        // Until the pointer first leaves the slop square it counts as still; after that every move
        // is reported, even back inside the square.
        if (!_moved && Math.Abs(dx) < TapSlop && Math.Abs(dy) < TapSlop)
            return;
        _moved = true;

        // Offsets are measured from the press point each time, not from the previous move, and the
        // false flag marks the update as not yet final.
        if (_gesture == Gesture.Drag)
            host.Drag(key, dx, dy, false);
        else
            host.Resize(key, dx, dy, false);
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        if (_pressedKey is not { } key || Host is not { } host)
            return;

        var point = ToPlan(e.GetPosition(this));
        var dx = point.X - _pressedAt.X;
        var dy = point.Y - _pressedAt.Y;

        switch (_gesture)
        {
            // A viewing tap fires only if the release lands within the slop of the press point.
            case Gesture.Tap when Math.Abs(dx) < TapSlop && Math.Abs(dy) < TapSlop:
                host.Tap(key);
                break;
            // Drag and resize send their final update with the true flag, and only when the
            // pointer actually left the slop; a press and release in place on a shape in editing
            // mode sends no final update.
            case Gesture.Drag when _moved:
                host.Drag(key, dx, dy, true);
                break;
            case Gesture.Resize when _moved:
                host.Resize(key, dx, dy, true);
                break;
        }

        // Clearing the gesture and key here stops later moves without a press from reaching the
        // host.
        _gesture = Gesture.None;
        _pressedKey = null;
        e.Pointer.Capture(null);
    }

    enum Gesture { None, Tap, Drag, Resize }

    /// <summary>
    /// _pressedKey being non-null marks a gesture in progress, and _pressedAt is the press point in
    /// design units that all offsets are measured from.
    /// </summary>
    Gesture _gesture;
    string? _pressedKey;
    Point _pressedAt;
    bool _moved;
}
