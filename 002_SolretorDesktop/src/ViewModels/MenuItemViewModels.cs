/*
 * Wraps menu data for display: a category filter entry, and a product row that works out once, at
 * construction, whether the product has any active choice and what its search key is. Name, price
 * and the other texts are read from the wrapped response each time they are asked for.
 */
using Solretor.Contracts;
using Solretor.Desktop.Services;

namespace Solretor.Desktop.ViewModels;

public sealed record CategoryFilterViewModel(Guid? Id, string Name);

public sealed class ProductItemViewModel
{
    public ProductItemViewModel(ProductResponse product)
    {
        Product = product;
        // A missing Variations or ModifierGroups list counts as having no options, because
        // `?.Any(...) == true` is false for null. So does a group whose Options list is null.
        bool hasActiveOption = product.Variations?.Any(v => v.Active) == true
            || product.ModifierGroups?.Any(g =>
                g.Options?.Any(o => o.Active) == true) == true;
        HasOptions = hasActiveOption;
        SearchKey = SessionViewModel.SearchKey(product.Name + " " + product.Sku);
    }

    public ProductResponse Product { get; }
    public Guid Id => Product.Id;
    public Guid CategoryId => Product.CategoryId;
    public string Name => Product.Name;
    public string Description => Product.Description;
    public bool HasDescription => !string.IsNullOrWhiteSpace(Product.Description);
    public string CategoryName => Product.CategoryName ?? string.Empty;
    public string PriceText => Money.Format(Product.PriceCents);
    public bool HasOptions { get; }
    public string OptionsHint => HasOptions ? "com opções" : string.Empty;
    public string SearchKey { get; }
    public string AccessibleName => Name + ", " + PriceText + (HasOptions ? ", com opções" : string.Empty);
}
