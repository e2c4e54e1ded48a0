/*
 * Builds the visual for one cash row: a Border styled as "row" holding a four-column grid with a
 * wrapping description, a right-aligned bound amount and two dash placeholders. Bindings carry
 * only property paths, so they resolve against whatever data context the row receives. Placeholder
 * cells take a muted brush from application resources when one exists.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Platform.Storage;
using Avalonia.Media;
using Avalonia.Threading;
using Solretor.Contracts;
using Solretor.Desktop.ViewModels;

namespace Solretor.Desktop.Views;

public partial class CashView : UserControl
{
    private static class ViewBuilder
    {
        public static object BuildView(IServiceProvider serviceProvider)
        {
            var row = new Border();
            row.Classes.Add("row");
            // Adds or removes the "informative" style class as the bound IsInformative value
            // changes.
            row.BindClass("informative", new Binding("IsInformative"), null);

            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,84,92,70")
            };
            row.Child = grid;

            var description = new TextBlock
            {
                FontSize = 12.5,
                TextWrapping = TextWrapping.Wrap
            };
            Grid.SetColumn(description, 0);
            description.Bind(TextBlock.TextProperty, new Binding("Description"));
            grid.Children.Add(description);

            var amount = CreateNumberCell(1);
            amount.Bind(TextBlock.TextProperty, new Binding("Amount"));
            grid.Children.Add(amount);

            var firstPlaceholder = CreateNumberCell(2);
            firstPlaceholder.Text = "—";
            ApplyMutedForeground(firstPlaceholder);
            grid.Children.Add(firstPlaceholder);

            var secondPlaceholder = CreateNumberCell(3);
            secondPlaceholder.Text = "—";
            ApplyMutedForeground(secondPlaceholder);
            grid.Children.Add(secondPlaceholder);

            return row;
        }

        private static TextBlock CreateNumberCell(int column)
        {
            var cell = new TextBlock
            {
                FontWeight = FontWeight.Normal,
                HorizontalAlignment = HorizontalAlignment.Right
            };
            // The "num" class lets styles target every numeric cell together.
            cell.Classes.Add("num");
            Grid.SetColumn(cell, column);
            return cell;
        }

        private static void ApplyMutedForeground(TextBlock cell)
        {
            // If there is no application, no "TextMuted" resource, or it is not a brush, the
            // foreground is left to styles.
            if (Application.Current is { } app
                && app.TryFindResource("TextMuted", out var resource)
                && resource is IBrush brush)
            {
                cell.Foreground = brush;
            }
        }
    }
}
