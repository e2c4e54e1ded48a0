/*
 * Loads the view's XAML and supplies static factories, each of which builds a new Avalonia control
 * tree per call and returns it as object. Every binding names a property that is resolved against
 * whatever data context the built control receives, so text, visibility, commands and
 * accessibility names follow that object. The literal button caption is the only fixed content. No
 * factory reads its service provider argument.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace Solretor.Desktop.Views;

public partial class SessionView : UserControl
{
    /// <summary>
    /// Fills this control from its associated XAML, so it must run before any code that expects the
    /// XAML-defined content to exist.
    /// </summary>
    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }

    private partial class SessionViewBuilders
    {
        public static object BuildWrapPanel(IServiceProvider serviceProvider)
        {
            return new WrapPanel();
        }

        public static object BuildTextBlockWithBindings(IServiceProvider serviceProvider)
        {
            var textBlock = new TextBlock();
            textBlock.Bind(TextBlock.TextProperty, new Binding("Label"));
            // Binding the accessibility name to the same Label keeps what screen readers announce
            // identical to the visible text.
            textBlock.Bind(AutomationProperties.NameProperty, new Binding("Label"));
            return textBlock;
        }

        public static object BuildDockPanelWithStatusList(IServiceProvider serviceProvider)
        {
            var dockPanel = new DockPanel();
            // The whole row gets one accessible name from AccessibleName, apart from the texts
            // shown inside it.
            dockPanel.Bind(AutomationProperties.NameProperty, new Binding("AccessibleName"));

            var countText = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(10, 0, 0, 0)
            };
            // The count is docked to the right and added first, so the details panel, added last,
            // fills the remaining width.
            DockPanel.SetDock(countText, Dock.Right);
            countText.Classes.Add("num");
            countText.Bind(TextBlock.TextProperty, new Binding("Count"));
            dockPanel.Children.Add(countText);

            var details = new StackPanel();
            dockPanel.Children.Add(details);

            var titleRun = new Run { FontWeight = FontWeight.SemiBold };
            titleRun.Bind(Run.TextProperty, new Binding("Title"));

            var badgeRun = new Run { FontSize = 11, FontWeight = FontWeight.SemiBold };
            badgeRun.Bind(Run.TextProperty, new Binding("Badge"));
            // The badge colour comes from the PrimaryBrush resource through an observable, so it
            // follows changes to that resource instead of being read once.
            badgeRun.Bind(TextElement.ForegroundProperty, badgeRun.GetResourceObservable("PrimaryBrush"));

            var header = new TextBlock
            {
                Inlines = new InlineCollection { titleRun, " ", badgeRun }
            };
            details.Children.Add(header);

            var statusText = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
            statusText.Classes.Add("muted");
            statusText.Bind(TextBlock.TextProperty, new Binding("StatusText"));
            // When HasStatus is false, the status line is hidden and takes no layout space.
            statusText.Bind(Visual.IsVisibleProperty, new Binding("HasStatus"));
            details.Children.Add(statusText);

            return dockPanel;
        }

        public static object BuildSeparateButtonPanel(IServiceProvider serviceProvider)
        {
            var dockPanel = new DockPanel { Margin = new Thickness(0, 0, 0, 4) };

            var separateButton = new Button { Content = "Separar" };
            // As the right-docked child, the button keeps its width, and the group name added
            // after it takes the rest.
            DockPanel.SetDock(separateButton, Dock.Right);
            separateButton.Bind(Button.CommandProperty, new Binding("SeparateCommand"));
            // The button's visibility, through CanSeparate, is bound separately from its command,
            // so it is hidden rather than shown disabled.
            separateButton.Bind(Visual.IsVisibleProperty, new Binding("CanSeparate"));
            separateButton.Bind(AutomationProperties.NameProperty, new Binding("SeparateAccessibleName"));
            dockPanel.Children.Add(separateButton);

            var nameText = new TextBlock
            {
                FontWeight = FontWeight.SemiBold,
                VerticalAlignment = VerticalAlignment.Center
            };
            nameText.Bind(TextBlock.TextProperty, new Binding("GroupName"));
            dockPanel.Children.Add(nameText);

            return dockPanel;
        }

        public static object BuildBoundTextBlock(IServiceProvider serviceProvider)
        {
            var textBlock = new TextBlock();
            textBlock.Bind(TextBlock.TextProperty, new Binding("GroupName"));
            return textBlock;
        }

        public static object BuildEmptyWrapPanel(IServiceProvider serviceProvider)
        {
            return new WrapPanel();
        }

        public static object BuildTextBlockWithNameBinding(IServiceProvider serviceProvider)
        {
            var textBlock = new TextBlock();
            textBlock.Bind(TextBlock.TextProperty, new Binding("Name"));
            textBlock.Bind(AutomationProperties.NameProperty, new Binding("Name"));
            return textBlock;
        }
    }
}
