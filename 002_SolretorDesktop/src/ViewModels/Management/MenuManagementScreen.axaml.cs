/*
 * Turns a product response into display text for one menu row. The details, price and availability
 * texts are built once in the constructor, so a changed product needs a new row object.
 * StationOption pairs an optional id with a code and a label.
 */
using Avalonia.Controls;
using Solretor.Contracts;
using Solretor.Desktop.Services;

namespace Solretor.Desktop.ViewModels.Management;

public sealed record StationOption(Guid? Id, string Code, string Label);

public sealed class MenuProductRowViewModel
{
public MenuProductRowViewModel(ProductResponse product)
{
Product = product;
// A missing category shows as an em dash, so a product with SKU X and no category reads "X · —".
DetailsText = $"{product.Sku} · {product.CategoryName ?? "—"}";
PriceText = Money.Format(product.PriceCents);
AvailabilityText = product.Available ? "Disponível" : "Indisponível";
IsUnavailable = !product.Available;
}

public ProductResponse Product { get; }

public Guid Id => Product.Id;

public string Name => Product.Name;

public string DetailsText { get; }

public string PriceText { get; }

public string AvailabilityText { get; }

public bool IsUnavailable { get; }
}
