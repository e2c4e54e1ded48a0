/*
 * Holds the state of the dialog for adding one product to an order: its active variations as a
 * single choice, its modifier groups that have active options, a quantity and notes. The
 * constructor builds the choices and preselects a lone variation. TryBuildRequest then checks
 * every rule at once and, only when all pass, produces an AddItemRequest from the current
 * selections.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Solretor.Contracts;
using Solretor.Desktop.Services;

namespace Solretor.Desktop.ViewModels;

public sealed partial class ProductOptionsViewModel : ObservableObject
{
    public ProductOptionsViewModel(ProductResponse product)
    {
        Product = product;
        // Every variation gets SelectSingleVariation, so at most one stays selected no matter how
        // many there are.
        foreach (VariationResponse variation in product.Variations?.Where(v => v.Active) ?? [])
            Variations.Add(new OptionChoiceViewModel(
                variation.Id, variation.Name, variation.PriceDeltaCents, SelectSingleVariation));

        foreach (ModifierGroupResponse group in product.ModifierGroups ?? [])
        {
            var viewModel = new ModifierGroupViewModel(group);
            // Groups with no active options are dropped, so a required group with nothing to pick
            // cannot block validation.
            if (viewModel.Options.Count > 0)
                Groups.Add(viewModel);
        }

        // A single variation is selected up front, so the user is not asked to choose it.
        if (Variations.Count == 1)
            Variations[0].IsSelected = true;

        QuantityInput = 1;
        Notes = string.Empty;
    }

    public ProductResponse Product { get; }
    public string ProductName => Product.Name;
    public string PriceText => Money.Format(Product.PriceCents);
    public bool HasVariations => Variations.Count > 0;
    public ObservableCollection<OptionChoiceViewModel> Variations { get; } = [];
    public ObservableCollection<ModifierGroupViewModel> Groups { get; } = [];

    [ObservableProperty] private decimal? _quantityInput;
    [ObservableProperty] private string? _notes;
    [ObservableProperty][NotifyPropertyChangedFor(nameof(HasValidationMessage))] private string? _validationMessage;

    public bool HasValidationMessage => !string.IsNullOrEmpty(ValidationMessage);

    private void SelectSingleVariation(OptionChoiceViewModel selected)
    {
        foreach (OptionChoiceViewModel variation in Variations.Where(v => !ReferenceEquals(v, selected)))
            variation.IsSelected = false;
    }

    /// <summary>
    /// Gathers the quantity, variation and group errors together and joins them with spaces. The
    /// request is non-null only when this returns true.
    /// </summary>
    internal bool TryBuildRequest(out AddItemRequest? request, out string? error)
    {
        request = null;
        var errors = new List<string>();

        // Rejects a null quantity, values outside 1–999 and fractions; for example, 2.5 fails
        // because decimal.Truncate gives 2.
        if (QuantityInput is not { } quantity || quantity < 1 || quantity > 999 || quantity != decimal.Truncate(quantity))
            errors.Add("Quantidade deve ser um número inteiro entre 1 e 999.");

        OptionChoiceViewModel? selectedVariation = Variations.FirstOrDefault(v => v.IsSelected);
        if (HasVariations && selectedVariation is null)
            errors.Add("Escolha uma variação.");

        errors.AddRange(Groups.Select(g => g.Validate()).OfType<string>());

        if (errors.Count > 0)
        {
            error = string.Join(" ", errors);
            return false;
        }

        error = null;
        var selectedOptions = Groups
            .SelectMany(g => g.Options)
            .Where(o => o.IsSelected)
            .Select(o => o.Id)
            .ToList();
        // The int cast cannot lose any value, because the check above guarantees a whole number
        // from 1 to 999.
        request = new AddItemRequest(
            Product.Id,
            (int)QuantityInput!.Value,
            selectedVariation?.Id,
            selectedOptions.Count > 0 ? selectedOptions : null,
            Notes: string.IsNullOrWhiteSpace(Notes) ? null : Notes.Trim());
        return true;
    }
}
