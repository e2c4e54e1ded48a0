/*
 * Edits one recipe line: an ingredient picked from a list supplied by the owner, plus quantity
 * text. The unit label follows the current selection. When the owner reloads ingredients it calls
 * Rebind, so the selection points into the new list.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Solretor.Contracts;
using Solretor.Desktop.Services;

namespace Solretor.Desktop.ViewModels.Management;

public sealed partial class RecipeRowViewModel : ObservableObject
{
private IReadOnlyList<IngredientResponse> _ingredients;

[ObservableProperty]
[NotifyPropertyChangedFor(nameof(UnitText))]
private IngredientResponse? selectedIngredient;

[ObservableProperty] private string quantityText;

public RecipeRowViewModel(IReadOnlyList<IngredientResponse> ingredients, Action<RecipeRowViewModel> remove)
{
this._ingredients = ingredients;
this.QuantityText = string.Empty;
this.RemoveCommand = new RelayCommand(() => remove(this));
}

public IReadOnlyList<IngredientResponse> Choices => this._ingredients;

public string UnitText => QuantityInput.UnitLabel(SelectedIngredient?.Unit);

public IRelayCommand RemoveCommand { get; }

/// <summary>
/// Looks the ingredient up by id. If the id is not in the list, it builds a placeholder from the
/// given name and unit, with false as its last argument, so a saved row still shows its ingredient.
/// </summary>
internal void Select(Guid ingredientId, string name, string unit) =>
SelectedIngredient = this._ingredients.FirstOrDefault(i => i.Id == ingredientId)
?? new IngredientResponse(ingredientId, name, unit, false);

internal void Rebind(IReadOnlyList<IngredientResponse> ingredients)
{
// The selection is captured before the list is swapped. It is then selected again by id, so the
// row takes the matching item from the new list, or a placeholder if that item is gone.
var current = SelectedIngredient;
this._ingredients = ingredients;
OnPropertyChanged(nameof(Choices));
if (current is not null)
{
Select(current.Id, current.Name, current.Unit);
}
}
}
