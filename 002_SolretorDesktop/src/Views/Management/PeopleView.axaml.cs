/*
 * Avalonia user control whose constructor only builds its markup-defined content by calling
 * InitializeComponent.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.VisualTree;
using Solretor.Desktop.Controls;
using Solretor.Desktop.ViewModels.Management;

namespace Solretor.Desktop.Views.Management;

public partial class PeopleView : UserControl
{
    public PeopleView()
    {
        InitializeComponent();
    }
}
