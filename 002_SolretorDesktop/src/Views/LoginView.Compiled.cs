/*
 * Builds parts of the login view's control tree in code: a root AdaptiveGrid with fixed sizing
 * values, and an operator button for one item whose class, text and automation name bind to that
 * item while its command comes from the LoginViewModel of the nearest ItemsControl. Each builder
 * creates a fresh context from the service provider and records its top control as
 * IntermediateRoot. It then wraps each control in BeginInit/EndInit and pushes and pops parents so
 * that the context's parent stack mirrors the nesting while bindings are made. ProvideBinding sets
 * the context's target property only around each ProvideValue call.
 */
using System;
using System.ComponentModel;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Core;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Markup.Xaml.XamlIl.Runtime;
using Avalonia.Media;
using CompiledAvaloniaXaml;
using Solretor.Desktop.Controls;
using Solretor.Desktop.ViewModels;
using XamlContext = CompiledAvaloniaXaml.XamlIlContext.Context<Solretor.Desktop.Views.LoginView>;

namespace Solretor.Desktop.Views;

public partial class LoginView : UserControl {
    private static void PopulateTrampoline(LoginView view) {
        // When populateOverride is set it is the only populate step; the return keeps populate from also running.
        if (populateOverride != null) {
            populateOverride(view);
            return;
        }
        // The default path creates a new root service provider with no parent provider and
        // populates the view through it.
        populate(XamlIlRuntimeHelpers.CreateRootServiceProviderV3(null), view);
    }

    /// <summary>
    /// Static builders that share one context setup (CreateContext) and one binding helper
    /// (ProvideBinding).
    /// </summary>
    private static class XamlClosure_9 {
        public static object BuildRoot(IServiceProvider services) {
            var context = CreateContext(services);
            var grid = new AdaptiveGrid();
            context.IntermediateRoot = grid;
            ((ISupportInitialize)grid).BeginInit();
            // Set at Template priority, so a value the grid gets locally later takes precedence;
            // here the minimum item width is 200, at most 2 columns, 8 spacing.
            grid.SetValue(AdaptiveGrid.MinItemWidthProperty, 200d, BindingPriority.Template);
            grid.SetValue(AdaptiveGrid.MaxColumnsProperty, 2, BindingPriority.Template);
            grid.SetValue(AdaptiveGrid.SpacingProperty, 8d, BindingPriority.Template);
            ((ISupportInitialize)grid).EndInit();
            return grid;
        }

        /// <summary>
        /// RootObject is filled only when services is non-null and yields an IRootObjectProvider;
        /// otherwise it stays unset. The cast requires that root object to be a LoginView.
        /// </summary>
        public static XamlContext CreateContext(IServiceProvider services) {
            var context = new XamlContext(services, new object[] { SingletonHolder.Singleton }, "avares://Solretor.Desktop/Views/LoginView.axaml");
            if (services != null) {
                object rootProvider = services.GetService(typeof(IRootObjectProvider));
                if (rootProvider != null) {
                    context.RootObject = (LoginView)((IRootObjectProvider)rootProvider).RootObject;
                }
            }
            return context;
        }

        public static object BuildOperatorButton(IServiceProvider services) {
            var context = CreateContext(services);
            var button = new Button();
            context.IntermediateRoot = button;
            ((ISupportInitialize)button).BeginInit();
            // Every PushParent below is matched by a PopParent in reverse order before that
            // control's EndInit, so the stack is back at the button when it is returned.
            context.PushParent(button);
            button.Classes.Add("operator");
            // The "selected" class follows the bound item value, and the avatar border repeats the
            // same binding so both highlight together.
            button.BindClass("selected", ProvideBinding(context, "class:selected", ItemPath(XamlIlHelpers.gxz())), null);
            // The command is not on the item; it is resolved through the ancestor LoginViewModel
            // (see CommandPath).
            button.Bind(Button.CommandProperty, ProvideBinding(context, Button.CommandProperty, CommandPath()));
            // No path means the binding yields the DataContext itself, so the command receives the
            // whole item.
            button.Bind(Button.CommandParameterProperty, ProvideBinding(context, Button.CommandParameterProperty, null));
            button.Bind(AutomationProperties.NameProperty, ProvideBinding(context, AutomationProperties.NameProperty, ItemPath(XamlIlHelpers.gyd())));

            var dock = new DockPanel();
            ((ISupportInitialize)dock).BeginInit();
            // The dock panel is attached as content before its own children are built, so children
            // are added to a panel already in the tree.
            button.Content = dock;
            context.PushParent(dock);

            var avatar = new Border();
            ((ISupportInitialize)avatar).BeginInit();
            dock.Children.Add(avatar);
            context.PushParent(avatar);
            DockPanel.SetDock(avatar, Dock.Left);
            avatar.Classes.Add("avatar");
            avatar.BindClass("selected", ProvideBinding(context, "class:selected", ItemPath(XamlIlHelpers.gxz())), null);
            avatar.Margin = new Thickness(0, 0, 10, 0);

            // Initials-style text centered inside the avatar border, bound to another item
            // property.
            var avatarText = new TextBlock();
            ((ISupportInitialize)avatarText).BeginInit();
            avatar.Child = avatarText;
            context.PushParent(avatarText);
            avatarText.Bind(TextBlock.TextProperty, ProvideBinding(context, TextBlock.TextProperty, ItemPath(XamlIlHelpers.gyf())));
            avatarText.FontSize = 13;
            avatarText.FontWeight = FontWeight.Bold;
            avatarText.HorizontalAlignment = HorizontalAlignment.Center;
            avatarText.VerticalAlignment = VerticalAlignment.Center;
            context.PopParent();
            ((ISupportInitialize)avatarText).EndInit();
            context.PopParent();
            ((ISupportInitialize)avatar).EndInit();

            // Right-hand column: the title above a smaller detail line, and both trim with an
            // ellipsis when too wide.
            var texts = new StackPanel();
            ((ISupportInitialize)texts).BeginInit();
            dock.Children.Add(texts);
            context.PushParent(texts);
            texts.VerticalAlignment = VerticalAlignment.Center;

            var titleText = new TextBlock();
            ((ISupportInitialize)titleText).BeginInit();
            texts.Children.Add(titleText);
            context.PushParent(titleText);
            titleText.Bind(TextBlock.TextProperty, ProvideBinding(context, TextBlock.TextProperty, ItemPath(XamlIlHelpers.gyh())));
            titleText.FontSize = 13.5;
            titleText.FontWeight = FontWeight.SemiBold;
            titleText.TextTrimming = TextTrimming.CharacterEllipsis;
            context.PopParent();
            ((ISupportInitialize)titleText).EndInit();

            var detailText = new TextBlock();
            ((ISupportInitialize)detailText).BeginInit();
            texts.Children.Add(detailText);
            context.PushParent(detailText);
            detailText.Classes.Add("muted");
            detailText.Classes.Add("num");
            detailText.FontWeight = FontWeight.Normal;
            detailText.FontSize = 10.5;
            detailText.Bind(TextBlock.TextProperty, ProvideBinding(context, TextBlock.TextProperty, ItemPath(XamlIlHelpers.gyj())));
            detailText.TextTrimming = TextTrimming.CharacterEllipsis;
            context.PopParent();
            ((ISupportInitialize)detailText).EndInit();

            context.PopParent();
            ((ISupportInitialize)texts).EndInit();
            context.PopParent();
            ((ISupportInitialize)dock).EndInit();
            context.PopParent();
            ((ISupportInitialize)button).EndInit();
            return button;
        }

        /// <summary>
        /// A one-step path that reads the given property through an INotifyPropertyChanged
        /// accessor, so the target updates when the item raises PropertyChanged.
        /// </summary>
        private static CompiledBindingPath ItemPath(IPropertyInfo property) {
            return new CompiledBindingPathBuilder()
                .Property(property, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                .Build();
        }

        /// <summary>
        /// Walks to the first ItemsControl ancestor (level 0), reads its DataContext, casts it to
        /// LoginViewModel and then reads the command property from it.
        /// </summary>
        private static CompiledBindingPath CommandPath() {
            return new CompiledBindingPathBuilder()
                .Ancestor(typeof(ItemsControl), 0)
                .Property(StyledElement.DataContextProperty, PropertyInfoAccessorFactory.CreateAvaloniaPropertyAccessor)
                .TypeCast<LoginViewModel>()
                .Property(XamlIlHelpers.gyb(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                .Build();
        }

        /// <summary>
        /// A null path builds a path-less extension (source itself). ProvideTargetProperty is
        /// cleared after use so the next binding does not see a stale target.
        /// </summary>
        private static BindingBase ProvideBinding(XamlContext context, object targetProperty, CompiledBindingPath? path) {
            var extension = path is null ? new CompiledBindingExtension() : new CompiledBindingExtension(path);
            context.ProvideTargetProperty = targetProperty;
            BindingBase binding = extension.ProvideValue(context);
            context.ProvideTargetProperty = null;
            return binding;
        }
    }
}
