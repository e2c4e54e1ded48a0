/*
 * Builds in code the row for editing one ingredient link: a grid with an ingredient picker, a
 * quantity box, a unit label and a remove button. Each control binds by property name to the row's
 * data context, reading Choices, SelectedIngredient, QuantityText, UnitText and RemoveCommand from
 * it. CreateIngredientLinkTemplate ignores its item and builds a fresh row for each use.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Solretor.Contracts;
using Solretor.Desktop.ViewModels;

namespace Solretor.Desktop.Views.Management;

/// <summary>
/// Product + ingredient-links editor.
/// </summary>
public partial class MenuEditorView : UserControl
{
    /// <summary>
    /// Row template for one ingredient link: ingredient picker, quantity, unit and remove button.
    /// </summary>
    private static IDataTemplate CreateIngredientLinkTemplate() =>
        new FuncDataTemplate<object>((_, _) => BuildIngredientLinkRow());

    private static Control BuildIngredientLinkRow()
    {
        // Columns alternate content and spacers: the picker takes the remaining width, then a 6px
        // gap, 90px quantity, 4px gap, 34px unit, 6px gap, and an auto-sized button, so children
        // sit at even indices 0, 2, 4 and 6.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,6,90,4,34,6,Auto"),
            Margin = new Thickness(0, 0, 0, 5)
        };

        // The inner template shows each IngredientResponse choice by its Name.
        var ingredientPicker = new ComboBox
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            ItemTemplate = new FuncDataTemplate<IngredientResponse>((_, _) => new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding("Name")
            })
        };
        Grid.SetColumn(ingredientPicker, 0);
        ingredientPicker.Bind(ItemsControl.ItemsSourceProperty, new Binding("Choices"));
        ingredientPicker.Bind(ComboBox.SelectedItemProperty, new Binding("SelectedIngredient"));
        // The picker and quantity box have no visible label, so automation names give them one for
        // assistive tools.
        AutomationProperties.SetName(ingredientPicker, "Ingrediente");
        grid.Children.Add(ingredientPicker);

        var quantityBox = new TextBox
        {
            Watermark = "0,000"
        };
        Grid.SetColumn(quantityBox, 2);
        // The quantity travels as text, so the bound QuantityText handles parsing input such as
        // the comma-decimal format the watermark shows.
        quantityBox.Bind(TextBox.TextProperty, new Binding("QuantityText"));
        AutomationProperties.SetName(quantityBox, "Quantidade do ingrediente");
        grid.Children.Add(quantityBox);

        var unitText = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            FontWeight = FontWeight.SemiBold,
            FontSize = 12
        };
        Grid.SetColumn(unitText, 4);
        unitText.Bind(TextBlock.TextProperty, new Binding("UnitText"));
        grid.Children.Add(unitText);

        var removeButton = new Button
        {
            Content = "✕"
        };
        // The "ghost" class lets a style selector target this button.
        removeButton.Classes.Add("ghost");
        Grid.SetColumn(removeButton, 6);
        removeButton.Bind(Button.CommandProperty, new Binding("RemoveCommand"));
        AutomationProperties.SetName(removeButton, "Remover ingrediente");
        grid.Children.Add(removeButton);

        return grid;
    }
}
