/*
 * Code-behind for a user control whose constructor only builds its content from the paired markup.
 */
using Avalonia.Automation;
using Avalonia.Automation.Peers;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Transformation;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Solretor.Desktop.Services;
using Solretor.Desktop.ViewModels;

namespace Solretor.Desktop.Views
{
    public partial class BillView : UserControl
    {
        /// <summary>
        /// InitializeComponent is generated from the markup and must run before any of its named
        /// child controls are used.
        /// </summary>
        public BillView() => InitializeComponent();
    }
}
