/*
 * Turns one modifier group into a list of selectable options with selection bounds, rule text and
 * count validation. Only active options are shown. When a group allows at most one choice, each
 * option gets a callback that clears its siblings, so the group acts like a radio set.
 * OptionChoiceViewModel is the shared row type and calls its callback only when it becomes
 * selected.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Solretor.Contracts;
using Solretor.Desktop.Services;

namespace Solretor.Desktop.ViewModels;

public sealed class ModifierGroupViewModel
{
    public ModifierGroupViewModel(ModifierGroupResponse group)
    {
        Name = group.Name;
        // A required group needs at least one pick even if MinSelect is 0, and a negative
        // MinSelect becomes 0. For example, Required with MinSelect 0 gives Min 1.
        Min = group.Required ? Math.Max(1, group.MinSelect) : Math.Max(0, group.MinSelect);
        // Max 0 means no upper limit: RuleText shows no cap and Validate skips the maximum check.
        Max = Math.Max(0, group.MaxSelect);
        foreach (OptionResponse option in group.Options?.Where(o => o.Active) ?? [])
            Options.Add(new OptionChoiceViewModel(
                option.Id, option.Name, option.PriceDeltaCents, Max == 1 ? SelectSingle : null));
    }

    public string Name { get; }
    public int Min { get; }
    public int Max { get; }
    public ObservableCollection<OptionChoiceViewModel> Options { get; } = [];
    /// <summary>
    /// Example: Min 1 and Max 3 gives "Obrigatório · escolha de 1 a 3", while Min 0 and Max 0 gives
    /// "Opcional".
    /// </summary>
    public string RuleText => Min switch
    {
        0 when Max == 0 => "Opcional",
        0 when Max == 1 => "Opcional · escolha até 1",
        0 => $"Opcional · até {Max}",
        _ when Max == 0 => $"Obrigatório · escolha pelo menos {Min}",
        _ when Min == Max => $"Obrigatório · escolha {Min}",
        _ => $"Obrigatório · escolha de {Min} a {Max}"
    };

    /// <summary>
    /// Returns null when the selection count fits the bounds, otherwise a message naming the group.
    /// The caller collects these messages from every group.
    /// </summary>
    internal string? Validate()
    {
        int selected = Options.Count(o => o.IsSelected);
        if (selected < Min)
            return Min == 1 ? Name + ": escolha uma opção." : $"{Name}: escolha pelo menos {Min} opções.";
        return Max > 0 && selected > Max ? $"{Name}: escolha no máximo {Max}." : null;
    }

    private void SelectSingle(OptionChoiceViewModel selected)
    {
        // Clearing the other options triggers their change handler with false, which does not call
        // back, so this does not recurse.
        foreach (OptionChoiceViewModel option in Options.Where(o => !ReferenceEquals(o, selected)))
            option.IsSelected = false;
    }
}

public sealed partial class OptionChoiceViewModel(
    Guid id, string name, long priceDeltaCents, Action<OptionChoiceViewModel>? onSelected)
    : ObservableObject
{
    private readonly Action<OptionChoiceViewModel>? _onSelected = onSelected;

    public Guid Id { get; } = id;
    public string Name { get; } = name;
    public string PriceDeltaText { get; } = Money.FormatDelta(priceDeltaCents);
    public string DisplayText => string.IsNullOrEmpty(PriceDeltaText) ? Name : $"{Name}  ({PriceDeltaText})";

    [ObservableProperty] private bool _isSelected;

    partial void OnIsSelectedChanged(bool value)
    {
        if (value)
            _onSelected?.Invoke(this);
    }
}
