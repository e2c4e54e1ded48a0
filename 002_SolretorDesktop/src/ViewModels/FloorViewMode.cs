/*
 * Immutable pair marking plan view or not, with its display label.
 */
namespace Solretor.Desktop.ViewModels;

public sealed record FloorViewMode(bool IsPlan, string Label);
