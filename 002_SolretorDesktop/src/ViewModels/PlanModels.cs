using System;
using System.Collections.Generic;

namespace Solretor.Desktop.ViewModels;

/// <summary>One entry of a floor selector.</summary>
public sealed record FloorOption(Guid Id, string Name);

/// <summary>One entry of an area selector.</summary>
public sealed record AreaOption(Guid Id, string Name)
{
    /// <summary>
    /// A record's generated ToString prints every member with its type name. This override makes
    /// controls that show an item through ToString display just the area name. FloorOption keeps
    /// the generated form.
    /// </summary>
    public override string ToString() => Name;
}

/// <summary>
/// One floor-plan shape family offered by the designer: <see cref="Code"/>
/// identifies the shape and <see cref="Label"/> is its caption.
/// </summary>
public sealed record ShapeOption(string Code, string Label);

/// <summary>
/// One draggable shape card in the floor-plan palette: <see cref="Code"/>
/// identifies the shape, <see cref="Label"/> is its caption, and
/// <see cref="Width"/> and <see cref="Height"/> are its footprint in pixels.
/// </summary>
public sealed record PaletteItem(string Code, string Label, double Width, double Height);

/// <summary>One row of the designer's "Unplaced tables" list.</summary>
/// <remarks>
/// <see cref="Key"/> is the table's stable identity and <see cref="Label"/> is
/// the caption shown for it.
/// </remarks>
public sealed record UnplacedTable(string Key, string Label);

/// <summary>
/// One shape on the floor-plan canvas: its position, size, rotation, captions
/// and display state.
/// </summary>
public sealed record PlanShape(
    string Key,
    PlanShapeKind Kind,
    double X,
    double Y,
    double Width,
    double Height,
    int Rotation,
    string Title,
    string Subtitle,
    PlanTone Tone = PlanTone.Neutral,
    int Tint = 0,
    bool IsRound = false,
    bool IsSelected = false,
    string? AccessibleName = null);

/// <summary>
/// A floor-plan board scene; <see cref="Empty"/> is a blank, non-editing
/// 640×400 board.
/// </summary>
public sealed record PlanScene(IReadOnlyList<PlanShape> Shapes, bool Editing, double Width, double Height)
{
    /// <summary>
    /// One shared instance serves every blank board. Records compare Shapes by reference, so a
    /// scene built with its own empty list is not equal to Empty even when every other value
    /// matches.
    /// </summary>
    public static readonly PlanScene Empty =
        new(Array.Empty<PlanShape>(), Editing: false, Width: 640, Height: 400);
}
