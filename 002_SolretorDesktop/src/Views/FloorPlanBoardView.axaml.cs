using Avalonia.Controls;
using Solretor.Desktop.Controls;

namespace Solretor.Desktop.Views;

/// <summary>
/// The planned-floors board: pick a floor, edit its mesas on a drawn canvas, publish the draft.
/// </summary>
public partial class FloorPlanBoardView : UserControl
{
    /// <summary>
    /// Loads the XAML, including its key bindings; without it the view stays empty.
    /// </summary>
    public FloorPlanBoardView() => InitializeComponent();
}
