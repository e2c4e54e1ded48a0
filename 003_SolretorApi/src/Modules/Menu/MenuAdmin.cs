/*
 * Defines the menu records of an organization (categories, products, variations, modifier groups
 * and options, per-unit settings, weekly availability windows) and the admin service that creates
 * and edits them. Each write method in MenuAdmin runs inside unitOfWork.RunAsync: it loads the
 * rows it needs, checks through tenant that they belong to the caller's organization, stages
 * entity changes and an audit record, calls SaveChangesAsync, and then reads the product back
 * through catalog. Product creation also hands the ingredient recipe to stock within the same unit
 * of work. DetailAsync is read-only and merges the product row, the current unit's setting, the
 * catalog view and the recipe.
 */
using Solretor.Api.Infrastructure;
using Solretor.Api.Modules.Restaurant;
using Solretor.Api.Modules.Stock;
using Solretor.Api.Shared;
using Solretor.Contracts;
using Solretor.ServiceDefaults;
using Microsoft.EntityFrameworkCore;

namespace Solretor.Api.Modules.Menu;

/// <summary>
/// Product grouping inside one organization; on creation DisplayOrder defaults to 0 and Active to
/// true when the request omits them.
/// </summary>
public sealed class MenuCategory : IVersioned
{
    public Guid Id { get; set; }
    public Guid OrganizationId { get; set; }
    public string Name { get; set; } = "";
    public int DisplayOrder { get; set; }
    public bool Active { get; set; } = true;
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
    public long Version { get; set; }
}

/// <summary>
/// Prices are whole cents in a long. Kind and the fiscal fields (Ncm through CommercialUnit) are
/// not written by the methods below, so new products keep their initializer values.
/// </summary>
public sealed class Product : IVersioned
{
    public Guid Id { get; set; }
    public Guid OrganizationId { get; set; }
    public Guid MenuCategoryId { get; set; }
    public string Sku { get; set; } = "";
    public string Name { get; set; } = "";
    public string? Description { get; set; }
    public long BasePriceCents { get; set; }
    public string Kind { get; set; } = "SIMPLE";
    public string? DefaultStationCode { get; set; }
    public bool Active { get; set; } = true;
    public string? Ncm { get; set; }
    public string? Cest { get; set; }
    public string? Cfop { get; set; }
    public short? Origin { get; set; }
    public string? TaxCode { get; set; }
    public string? CommercialUnit { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
    public long Version { get; set; }
}

/// <summary>
/// Named variation of a product with a cents delta; DisplayOrder falls back to a running counter
/// when the request omits it.
/// </summary>
public sealed class ProductVariation : IVersioned
{
    public Guid Id { get; set; }
    public Guid OrganizationId { get; set; }
    public Guid ProductId { get; set; }
    public string Name { get; set; } = "";
    public long PriceDeltaCents { get; set; }
    public int DisplayOrder { get; set; }
    public bool Active { get; set; } = true;
    public long Version { get; set; }
}

/// <summary>
/// CreateProductAsync rejects any group whose MinSelect exceeds MaxSelect before staging anything;
/// MaxSelect starts at 1.
/// </summary>
public sealed class ModifierGroup : IVersioned
{
    public Guid Id { get; set; }
    public Guid OrganizationId { get; set; }
    public Guid ProductId { get; set; }
    public string Name { get; set; } = "";
    public int MinSelect { get; set; }
    public int MaxSelect { get; set; } = 1;
    public bool Required { get; set; }
    public int DisplayOrder { get; set; }
    public long Version { get; set; }
}

public sealed class ModifierOption : IVersioned
{
    public Guid Id { get; set; }
    public Guid OrganizationId { get; set; }
    public Guid ModifierGroupId { get; set; }
    public string Name { get; set; } = "";
    public long PriceDeltaCents { get; set; }
    public int DisplayOrder { get; set; }
    public bool Active { get; set; } = true;
    public long Version { get; set; }
}

/// <summary>
/// Per restaurant unit override for one product; looked up by the ProductId and RestaurantUnitId
/// pair.
/// </summary>
public sealed class ProductUnitSetting : IVersioned
{
    public Guid Id { get; set; }
    public Guid OrganizationId { get; set; }
    public Guid ProductId { get; set; }
    public Guid RestaurantUnitId { get; set; }
    public long? PriceCents { get; set; }
    public bool Available { get; set; } = true;
    public Guid? ProductionStationId { get; set; }
    public long Version { get; set; }
}

public sealed class ProductAvailabilityWindow
{
    public Guid Id { get; set; }
    public Guid OrganizationId { get; set; }
    public Guid ProductId { get; set; }
    public short DayOfWeek { get; set; }
    public TimeOnly StartsAt { get; set; }
    public TimeOnly EndsAt { get; set; }
}

/// <summary>
/// Scoped per request through tenant, whose OrganizationId and UnitId decide ownership checks and
/// which unit's setting is read or written.
/// </summary>
public sealed class MenuAdmin(MesaDbContext db, TenantContext tenant, UnitOfWork unitOfWork, AuditWriter audit, MenuCatalog catalog, StockService stock, TimeProvider time)
{
    public Task<CategoryResponse> CreateCategoryAsync(CategoryRequest request, CancellationToken ct) =>
        unitOfWork.RunAsync(async token =>
        {
            var now = time.GetUtcNow();
            var category = new MenuCategory { Id = Guid.CreateVersion7(), OrganizationId = tenant.OrganizationId, Name = request.Name.Trim(), DisplayOrder = request.DisplayOrder ?? 0, Active = request.Active ?? true, CreatedAt = now, UpdatedAt = now };
            db.MenuCategories.Add(category);
            // Creation audits carry no previous state, only the new name.
            audit.Record("CREATE", "MenuCategory", category.Id, null, null, new { category.Name });
            await db.SaveChangesAsync(token);
            // The response is built from the new entity directly rather than read back through
            // catalog.
            return new CategoryResponse(category.Id, category.Name, category.DisplayOrder, category.Active);
        }, ct);

    public Task<ProductResponse> CreateProductAsync(ProductRequest request, CancellationToken ct) =>
        unitOfWork.RunAsync(async token =>
        {
            // CategoryId is nullable, so .Value throws if the request leaves it empty; the
            // category is only read, hence no tracking.
            var category = await db.MenuCategories.AsNoTracking().FirstOrDefaultAsync(c => c.Id == request.CategoryId.Value, token)
                           ?? throw NotFoundException.Of("Categoria", request.CategoryId.Value);
            // The ownership check runs before any entity is staged, so a foreign category adds
            // nothing to the context.
            tenant.RequireSameOrganization(category.OrganizationId);
            // Every group is validated up front so a bad group aborts the whole creation; for
            // example MinSelect 3 with MaxSelect 2 is rejected.
            foreach (var group in request.ModifierGroups ?? [])
            if (group.MinSelect > group.MaxSelect) throw new BusinessRuleException("invalid_modifier_group", $"No grupo {group.Name}, o mínimo não pode passar do máximo.");
            var now = time.GetUtcNow();
            // The organization is taken from the verified category, and blank Description or
            // DefaultStationCode become null instead of empty strings.
            var product = new Product { Id = Guid.CreateVersion7(), OrganizationId = category.OrganizationId, MenuCategoryId = category.Id, Sku = request.Sku.Trim(), Name = request.Name.Trim(), Description = string.IsNullOrWhiteSpace(request.Description) ? null : request.Description.Trim(), BasePriceCents = request.BasePriceCents, DefaultStationCode = string.IsNullOrWhiteSpace(request.DefaultStationCode) ? null : request.DefaultStationCode.Trim(), Active = request.Active ?? true, CreatedAt = now, UpdatedAt = now };
            db.Products.Add(product);
            // The counter advances only for items without an explicit order: orders null, 5, null
            // become 0, 5, 1.
            var nextVariation = 0;
            foreach (var v in request.Variations ?? [])
                db.ProductVariations.Add(new ProductVariation { Id = Guid.CreateVersion7(), OrganizationId = product.OrganizationId, ProductId = product.Id, Name = v.Name.Trim(), PriceDeltaCents = v.PriceDeltaCents, DisplayOrder = v.DisplayOrder ?? nextVariation++ });
            var nextGroup = 0;
            foreach (var g in request.ModifierGroups ?? [])
            {
                var group = new ModifierGroup { Id = Guid.CreateVersion7(), OrganizationId = product.OrganizationId, ProductId = product.Id, Name = g.Name.Trim(), MinSelect = g.MinSelect, MaxSelect = g.MaxSelect, Required = g.Required, DisplayOrder = g.DisplayOrder ?? nextGroup++ };
                db.ModifierGroups.Add(group);
                // Option numbering restarts at 0 for each group.
                var nextOption = 0;
                foreach (var o in g.Options ?? [])
                    db.ModifierOptions.Add(new ModifierOption { Id = Guid.CreateVersion7(), OrganizationId = product.OrganizationId, ModifierGroupId = group.Id, Name = o.Name.Trim(), PriceDeltaCents = o.PriceDeltaCents, DisplayOrder = o.DisplayOrder ?? nextOption++ });
            }
            // Runs before the save so the recipe joins the same unit of work; a missing ingredient
            // list is passed as empty.
            await stock.ReplaceRecipeAsync(product.Id, product.OrganizationId, request.Ingredients ?? [], token);
            audit.Record("CREATE", "Product", product.Id, null, null, new { product.Sku, product.BasePriceCents });
            await db.SaveChangesAsync(token);
            // Reading back through catalog after the save returns the product as the catalog
            // presents it.
            return await catalog.ProductAsync(product.Id, token);
        }, ct);

    public async Task<ProductDetailResponse> DetailAsync(Guid productId, CancellationToken ct)
    {
        // Read-only path, so no unit of work and no tracking.
        var product = await db.Products.AsNoTracking().FirstOrDefaultAsync(p => p.Id == productId, ct) ?? throw NotFoundException.Of("Produto", productId);
        tenant.RequireSameOrganization(product.OrganizationId);
        var unitId = tenant.UnitId;
        // A product with no setting for the current unit yields null unit price, availability and
        // station in the response.
        var setting = await db.ProductUnitSettings.AsNoTracking().FirstOrDefaultAsync(s => s.ProductId == product.Id && s.RestaurantUnitId == unitId, ct);
        var menu = await catalog.ProductAsync(product.Id, ct);
        var recipe = await stock.RecipeAsync(product.Id, ct);
        return new ProductDetailResponse(product.Id, product.MenuCategoryId, product.Sku, product.Name, product.Description, product.BasePriceCents, product.DefaultStationCode, product.Active, setting?.PriceCents, setting?.Available, setting?.ProductionStationId, menu.PriceCents, menu.Variations, menu.ModifierGroups, recipe.Items);
    }

    public Task<ProductResponse> UpdateProductAsync(Guid productId, ProductUpdateRequest request, CancellationToken ct) =>
        unitOfWork.RunAsync(async token =>
        {
            // Loaded with tracking so the property assignments below are persisted by
            // SaveChangesAsync.
            var product = await db.Products.FirstOrDefaultAsync(p => p.Id == productId, token) ?? throw NotFoundException.Of("Produto", productId);
            tenant.RequireSameOrganization(product.OrganizationId);
            var category = await db.MenuCategories.AsNoTracking().FirstOrDefaultAsync(c => c.Id == request.CategoryId.Value, token) ?? throw NotFoundException.Of("Categoria", request.CategoryId.Value);
            tenant.RequireSameOrganization(category.OrganizationId);
            // Snapshot taken before any assignment so the audit can show old against new values.
            var before = new { product.Sku, product.Name, product.BasePriceCents, product.Active };
            product.MenuCategoryId = category.Id;
            product.Sku = request.Sku.Trim();
            product.Name = request.Name.Trim();
            product.Description = string.IsNullOrWhiteSpace(request.Description) ? null : request.Description.Trim();
            product.BasePriceCents = request.BasePriceCents;
            product.DefaultStationCode = string.IsNullOrWhiteSpace(request.DefaultStationCode) ? null : request.DefaultStationCode.Trim();
            // Only Active keeps its current value when omitted; a null or blank Description or
            // DefaultStationCode clears the stored value.
            product.Active = request.Active ?? product.Active;
            product.UpdatedAt = time.GetUtcNow();
            // A changed base price, such as 1500 to 1800, is audited as PRICE_CHANGE; otherwise
            // UPDATE.
            audit.Record(before.BasePriceCents != product.BasePriceCents ? "PRICE_CHANGE" : "UPDATE", "Product", product.Id, null, before, new { product.Sku, product.Name, product.BasePriceCents, product.Active });
            await db.SaveChangesAsync(token);
            return await catalog.ProductAsync(product.Id, token);
        }, ct);

    public Task<ProductResponse> UpdateUnitSettingAsync(UnitSettingRequest request, CancellationToken ct) =>
        unitOfWork.RunAsync(async token =>
        {
            var product = await db.Products.FirstOrDefaultAsync(p => p.Id == request.ProductId.Value, token) ?? throw NotFoundException.Of("Produto", request.ProductId.Value);
            tenant.RequireSameOrganization(product.OrganizationId);
            var unitId = tenant.UnitId;
            // A given station must belong to the caller's current unit, checked before the setting
            // is loaded or created.
            if (request.ProductionStationId is { } stationId && !await db.ProductionStations.AnyAsync(s => s.Id == stationId && s.RestaurantUnitId == unitId, token)) throw NotFoundException.Of("Estação", stationId);
            var setting = await db.ProductUnitSettings.FirstOrDefaultAsync(s => s.ProductId == product.Id && s.RestaurantUnitId == unitId, token);
            // Stays null when the setting is newly created, marking the audit as having no prior
            // state.
            object? before = null;
            if (setting is null)
            {
                setting = new ProductUnitSetting { Id = Guid.CreateVersion7(), OrganizationId = product.OrganizationId, ProductId = product.Id, RestaurantUnitId = unitId };
                db.ProductUnitSettings.Add(setting);
            }
            else
                before = new { setting.PriceCents, setting.Available, setting.ProductionStationId };
            // PriceCents is always overwritten, so a null request price clears the unit override,
            // while Available changes only when supplied.
            setting.PriceCents = request.PriceCents;
            if (request.Available is { } available) setting.Available = available;

            // Like the price, a null station clears any station stored before.
            setting.ProductionStationId = request.ProductionStationId;
            // The product's UpdatedAt is bumped because the setting has no timestamp of its own.
            product.UpdatedAt = time.GetUtcNow();
            // Every setting change is audited as PRICE_CHANGE, even when only availability or
            // station changed.
            audit.Record("PRICE_CHANGE", "ProductUnitSetting", setting.Id, null, before, new { setting.PriceCents, setting.Available, setting.ProductionStationId });
            await db.SaveChangesAsync(token);
            return await catalog.ProductAsync(product.Id, token);
        }, ct);
}
