/*
 * Builds, in code rather than markup, the visual trees for item templates used by the menu editor:
 * a summary row, several one-line labels and an editable variation row. Each builder creates fresh
 * controls and binds them by property name, so every binding resolves against the DataContext of
 * whatever item the template is applied to. None of the shown builders reads the serviceProvider
 * argument. Each call returns a new root control, so instances are never shared between items.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Solretor.Desktop.Controls;
using Solretor.Desktop.Services;

namespace Solretor.Desktop.Views.Management;

public partial class MenuEditorView : UserControl
{
    private partial class ItemTemplates
    {
        /// <summary>
        /// Builds a row with the amounts docked right and the details filling the rest. Amounts is
        /// added first because DockPanel by default stretches its last child over the remaining
        /// space, so details must come last to take up the leftover width.
        /// </summary>
        public static object BuildSummaryRow(IServiceProvider? serviceProvider)
        {
            var root = new DockPanel();

            var amounts = new StackPanel();
            root.Children.Add(amounts);
            DockPanel.SetDock(amounts, Dock.Right);
            amounts.HorizontalAlignment = HorizontalAlignment.Right;
            amounts.Margin = new Thickness(8d, 0d, 0d, 0d);

            var priceDelta = new TextBlock();
            amounts.Children.Add(priceDelta);
            priceDelta.Classes.Add("num");
            priceDelta.Bind(TextBlock.TextProperty, new Binding("PriceDeltaLabel"));
            priceDelta.HorizontalAlignment = HorizontalAlignment.Right;

            var percentual = new TextBlock();
            amounts.Children.Add(percentual);
            percentual.Bind(TextBlock.TextProperty, new Binding("PercentualLabel"));
            percentual.HorizontalAlignment = HorizontalAlignment.Right;
            percentual.Classes.Add("muted");
            // Adds the "divergent" style class to the percentage text while the item's CanSave is
            // true and removes it when CanSave is false.
            percentual.BindClass("divergent", new Binding("CanSave"), null);

            var details = new StackPanel();
            root.Children.Add(details);

            var name = new TextBlock();
            details.Children.Add(name);
            name.Bind(TextBlock.TextProperty, new Binding("Name"));
            name.FontWeight = FontWeight.SemiBold;
            name.FontSize = 12.5d;
            // The name is clipped with an ellipsis because the details column only gets whatever
            // width the amounts leave over.
            name.TextTrimming = TextTrimming.CharacterEllipsis;

            var summary = new TextBlock();
            details.Children.Add(summary);
            summary.Classes.Add("muted");
            summary.Bind(TextBlock.TextProperty, new Binding("Summary"));
            summary.TextTrimming = TextTrimming.CharacterEllipsis;

            return root;
        }

        /// <summary>
        /// Returns a single TextBlock showing the item's AheadLabel.
        /// </summary>
        public static object BuildAheadLabel(IServiceProvider? serviceProvider)
        {
            var label = new TextBlock();
            label.Bind(TextBlock.TextProperty, new Binding("AheadLabel"));
            return label;
        }

        public static object BuildPackAheadLabel(IServiceProvider? serviceProvider)
        {
            var label = new TextBlock();
            label.Bind(TextBlock.TextProperty, new Binding("PackAheadLabel"));
            return label;
        }

        /// <summary>
        /// Builds the same binding to PackAheadLabel as BuildPackAheadLabel, returning its own
        /// separate TextBlock.
        /// </summary>
        public static object BuildPackAheadLabelCopy(IServiceProvider? serviceProvider)
        {
            var label = new TextBlock();
            label.Bind(TextBlock.TextProperty, new Binding("PackAheadLabel"));
            return label;
        }

        public static object BuildVariationRow(IServiceProvider? serviceProvider)
        {
            var grid = new Grid();
            // Columns are name (star), 6 px gap, 100 px price, 6 px gap and an auto-sized button.
            // In a 400 px row with a 30 px button, the name gets 400 - 6 - 100 - 6 - 30 = 258 px.
            grid.ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(1d, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(6d, GridUnitType.Pixel)),
                new ColumnDefinition(new GridLength(100d, GridUnitType.Pixel)),
                new ColumnDefinition(new GridLength(6d, GridUnitType.Pixel)),
                new ColumnDefinition(new GridLength(0d, GridUnitType.Auto))
            };
            // The 4 px bottom margin spaces out stacked variation rows.
            grid.Margin = new Thickness(0d, 0d, 0d, 4d);

            var nameBox = new TextBox();
            grid.Children.Add(nameBox);
            Grid.SetColumn(nameBox, 0);
            nameBox.Bind(TextBox.TextProperty, new Binding("Name"));
            nameBox.Watermark = "Nome (ex.: Grande)";
            AutomationProperties.SetName(nameBox, "Nome da variação");

            var priceBox = new TextBox();
            grid.Children.Add(priceBox);
            // The SignedMoney mask kind governs how DeltaText is entered, since a variation's
            // price difference is bound here.
            InputMask.SetKind(priceBox, MaskKind.SignedMoney);
            Grid.SetColumn(priceBox, 2);
            priceBox.Bind(TextBox.TextProperty, new Binding("DeltaText"));
            priceBox.Watermark = "R$ 0,00";
            AutomationProperties.SetName(priceBox, "Diferença de preço da variação");

            var removeButton = new Button();
            grid.Children.Add(removeButton);
            Grid.SetColumn(removeButton, 4);
            removeButton.Classes.Add("ghost");
            removeButton.Content = "✕";
            // The remove button runs the RemoveCommand exposed by the variation item itself.
            removeButton.Bind(Button.CommandProperty, new Binding("RemoveCommand"));
            AutomationProperties.SetName(removeButton, "Remover variação");

            return grid;
        }
    }
}
