using Avalonia.Controls;

namespace Solretor.Desktop.Controls;

/// <summary>
/// Larger, self-describing button-cell of the left table grid.
/// Carries an accessible name and an always-visible status word, because colour and an
/// opacity dim alone are not accessible (WCAG 1.4.1). The command, accessible name and
/// tooltip are bound to the tile's data context.
/// </summary>
public partial class TableTile : UserControl
{
    /// <summary>
    /// InitializeComponent must run in the constructor so the XAML bindings to TableTileViewModel
    /// exist before display.
    /// </summary>
    public TableTile() => InitializeComponent();
}
