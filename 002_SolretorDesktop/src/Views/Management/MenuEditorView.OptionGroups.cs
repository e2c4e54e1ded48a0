/*
 * Builds, in code, the editor card for one option group and one row per option inside it, both
 * bound by property name to whatever data context the host gives them. The card binds the group's
 * name, choice limits, required flag and remove/add commands. Its Options collection feeds an
 * ItemsControl that calls BuildOptionRow for each item. Both methods are static and share no
 * state, so each call yields a fresh, independent tree.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Solretor.Desktop.Controls;
using Solretor.Desktop.Services;
using Solretor.Desktop.ViewModels.Management;

namespace Solretor.Desktop.Views.Management;

public partial class MenuEditorView : UserControl
{
    private static Control BuildOptionGroupCard()
    {
        var card = new Border
        {
            Margin = new Thickness(0, 0, 0, 6),
        };
        card.Classes.Add("card");

        var content = new StackPanel { Spacing = 4 };
        card.Child = content;

        var header = new DockPanel();
        content.Children.Add(header);

        // The remove button is docked right and added before the name box because a DockPanel by
        // default lets its last child fill the remaining width, so the name box stretches.
        var removeGroupButton = new Button { Content = "Remover grupo" };
        DockPanel.SetDock(removeGroupButton, Dock.Right);
        removeGroupButton.Classes.Add("ghost");
        removeGroupButton.Bind(Button.CommandProperty, new Binding("RemoveCommand"));
        AutomationProperties.SetName(removeGroupButton, "Remover grupo");
        header.Children.Add(removeGroupButton);

        var groupNameBox = new TextBox
        {
            Watermark = "Nome do grupo (ex.: Ponto da carne)",
            Margin = new Thickness(0, 0, 6, 0),
        };
        groupNameBox.Bind(TextBox.TextProperty, new Binding("Name"));
        AutomationProperties.SetName(groupNameBox, "Nome do grupo");
        header.Children.Add(groupNameBox);

        var limits = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
        };
        content.Children.Add(limits);

        var minLabel = new TextBlock
        {
            Text = "mín.",
            VerticalAlignment = VerticalAlignment.Center,
        };
        minLabel.Classes.Add("muted");
        limits.Children.Add(minLabel);

        // The spinners allow 0–50 for the minimum and 1–50 for the maximum, with format "0"
        // showing whole numbers. The two are bound independently, so this view does not keep mín
        // at or below máx.
        var minChoices = new NumericUpDown
        {
            Minimum = 0m,
            Maximum = 50m,
            FormatString = "0",
            Width = 100,
        };
        minChoices.Bind(NumericUpDown.ValueProperty, new Binding("MinInput"));
        AutomationProperties.SetName(minChoices, "Mínimo de escolhas");
        limits.Children.Add(minChoices);

        var maxLabel = new TextBlock
        {
            Text = "máx.",
            VerticalAlignment = VerticalAlignment.Center,
        };
        maxLabel.Classes.Add("muted");
        limits.Children.Add(maxLabel);

        var maxChoices = new NumericUpDown
        {
            Minimum = 1m,
            Maximum = 50m,
            FormatString = "0",
            Width = 100,
        };
        maxChoices.Bind(NumericUpDown.ValueProperty, new Binding("MaxInput"));
        AutomationProperties.SetName(maxChoices, "Máximo de escolhas");
        limits.Children.Add(maxChoices);

        var requiredCheck = new CheckBox { Content = "Obrigatório" };
        requiredCheck.Bind(CheckBox.IsCheckedProperty, new Binding("Required"));
        AutomationProperties.SetName(requiredCheck, "Grupo obrigatório");
        limits.Children.Add(requiredCheck);

        // The template ignores its arguments and builds a new row per OptionInputViewModel. The
        // row's data context is that option, so the row bindings resolve on the option and not the
        // group.
        var optionsList = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<OptionInputViewModel>((_, _) => BuildOptionRow()),
        };
        optionsList.Bind(ItemsControl.ItemsSourceProperty, new Binding("Options"));
        content.Children.Add(optionsList);

        var addOptionButton = new Button
        {
            Content = "Adicionar opção",
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        addOptionButton.Classes.Add("ghost");
        addOptionButton.Bind(Button.CommandProperty, new Binding("AddOptionCommand"));
        AutomationProperties.SetName(addOptionButton, "Adicionar opção");
        content.Children.Add(addOptionButton);

        return card;
    }

    private static Control BuildOptionRow()
    {
        // Columns are name (star), a 6px gap, price (100px), a 6px gap, and the button (auto). In
        // a 400px row with a 30px button, the name box gets 400 − 6 − 100 − 6 − 30 = 258px.
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,6,100,6,Auto"),
            Margin = new Thickness(0, 0, 0, 4),
        };

        var optionNameBox = new TextBox { Watermark = "Opção" };
        Grid.SetColumn(optionNameBox, 0);
        optionNameBox.Bind(TextBox.TextProperty, new Binding("Name"));
        AutomationProperties.SetName(optionNameBox, "Nome da opção");
        row.Children.Add(optionNameBox);

        // The price difference is bound as text through DeltaText rather than as a number, and the
        // attached SignedMoney mask shapes what can be typed.
        var priceDeltaBox = new TextBox { Watermark = "R$ 0,00" };
        InputMask.SetKind(priceDeltaBox, MaskKind.SignedMoney);
        Grid.SetColumn(priceDeltaBox, 2);
        priceDeltaBox.Bind(TextBox.TextProperty, new Binding("DeltaText"));
        AutomationProperties.SetName(priceDeltaBox, "Diferença de preço da opção");
        row.Children.Add(priceDeltaBox);

        // The ✕ glyph carries no readable word, so the automation name below gives assistive tools
        // the label.
        var removeOptionButton = new Button { Content = "✕" };
        Grid.SetColumn(removeOptionButton, 4);
        removeOptionButton.Classes.Add("ghost");
        // This RemoveCommand resolves on the option, unlike the group-level RemoveCommand bound in
        // the card header.
        removeOptionButton.Bind(Button.CommandProperty, new Binding("RemoveCommand"));
        AutomationProperties.SetName(removeOptionButton, "Remover opção");
        row.Children.Add(removeOptionButton);

        return row;
    }
}
