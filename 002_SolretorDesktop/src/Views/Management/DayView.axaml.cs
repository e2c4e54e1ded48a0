/*
 * Avalonia user control whose constructor builds its visual tree from the paired markup.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Solretor.Desktop.ViewModels.Management;

namespace Solretor.Desktop.Views.Management;

public partial class DayView : UserControl
{
    public DayView()
    {
        InitializeComponent();
    }
}
