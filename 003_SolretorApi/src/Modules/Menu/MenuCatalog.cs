/*
 * Prices a single menu selection and builds the full menu listing for the current tenant's
 * organization and unit, reading every table without change tracking. Both paths use
 * EffectivePriceCents for per-unit price overrides and IsAvailableNow for availability.
 * IsAvailableNow checks active flags, the unit setting and weekly windows, all evaluated in the
 * zone from UnitZoneAsync. PriceAsync checks a product, an optional variation and modifier options
 * against group selection rules, then resolves a production station. ListMenuAsync loads the
 * organization's data in a fixed set of queries and joins it in memory, and ProductAsync reuses
 * that listing to return one product.
 */
using Microsoft.EntityFrameworkCore;
using Solretor.Api.Infrastructure;
using Solretor.Api.Modules.Restaurant;
using Solretor.Api.Shared;
using Solretor.Api.Modules.Tenancy;
using Solretor.Contracts;
using Solretor.ServiceDefaults;

namespace Solretor.Api.Modules.Menu;

public sealed class MenuCatalog(MesaDbContext db, TenantContext tenant, TimeProvider time)
{
    public async Task<PricedSelection> PriceAsync(Guid productId, Guid? variationId, IReadOnlyList<Guid> optionIds, CancellationToken ct)
    {
        var product = await db.Products.AsNoTracking().FirstOrDefaultAsync(p => p.Id == productId, ct)
                       ?? throw NotFoundException.Of("Produto", productId);
        // The organization check runs before any unit-specific data is read, so a product from
        // another organization goes no further.
        tenant.RequireSameOrganization(product.OrganizationId);
        var unitId = tenant.UnitId;
        // A null setting means the unit has no override, so the base price applies and only the
        // product's own Active flag limits availability.
        var setting = await db.ProductUnitSettings.AsNoTracking()
            .FirstOrDefaultAsync(s => s.ProductId == product.Id && s.RestaurantUnitId == unitId, ct);
        var windows = await db.ProductAvailabilityWindows.AsNoTracking()
            .Where(w => w.ProductId == product.Id).ToListAsync(ct);

        // Availability is checked before the variation and option lookups, so an unavailable
        // product fails before any of them is read.
        if (!IsAvailableNow(product, setting, windows, await UnitZoneAsync(ct)))
        {
            throw new BusinessRuleException("product_unavailable", $"Produto indisponível nesta unidade agora: {product.Name}");
        }

        // Example: a base price of 2500 with a unit setting of 2800 gives 2800; a variation delta
        // of 300 then makes the unit price 3100.
        var unitPrice = Money.OfCents(EffectivePriceCents(product, setting));
        string? variationName = null;
        if (variationId is { } requestedVariation)
        {
            var variation = await db.ProductVariations.AsNoTracking().FirstOrDefaultAsync(v => v.Id == requestedVariation, ct);
            // A variation that belongs to another product is rejected with the same message as one
            // that does not exist.
            if (variation is null || variation.ProductId != product.Id)
                throw new BusinessRuleException("A variação não pertence ao produto.");
            if (!variation.Active)
                throw new BusinessRuleException($"Variação inativa: {variation.Name}");
            unitPrice = unitPrice.Plus(Money.OfCents(variation.PriceDeltaCents));
            variationName = variation.Name;
        }

        var groups = await db.ModifierGroups.AsNoTracking().Where(g => g.ProductId == product.Id).ToListAsync(ct);
        var groupIds = groups.Select(g => g.Id).ToList();
        // Only options of this product's groups are loaded, so an option ID from another product
        // fails the lookup below.
        var options = await db.ModifierOptions.AsNoTracking()
            .Where(o => groupIds.Contains(o.ModifierGroupId)).ToDictionaryAsync(o => o.Id, ct);

        var countByGroup = new Dictionary<Guid, int>();
        var priced = new List<PricedModifier>();
        var modifierTotal = Money.Zero;
        // A null list counts as no selections. A repeated ID counts twice toward its group and
        // adds its price delta twice.
        foreach (var selected in optionIds ?? [])
        {
            if (!options.TryGetValue(selected, out var option))
                throw new BusinessRuleException("O complemento não pertence ao produto.");
            if (!option.Active)
                throw new BusinessRuleException($"Complemento inativo: {option.Name}");

            // First cannot fail here, because every loaded option came from one of these groups.
            var group = groups.First(g => g.Id == option.ModifierGroupId);
            countByGroup[group.Id] = countByGroup.GetValueOrDefault(group.Id) + 1;
            modifierTotal = modifierTotal.Plus(Money.OfCents(option.PriceDeltaCents));
            priced.Add(new PricedModifier(option.Id, group.Name, option.Name, option.PriceDeltaCents));
        }

        // Every group is checked, including groups with no selections. A required group with
        // MinSelect 0 still needs one choice. A non-required group with MinSelect 2 accepts 0
        // choices, or 2 up to MaxSelect, but rejects 1.
        foreach (var group in groups)
        {
            var count = countByGroup.GetValueOrDefault(group.Id);
            if (group.Required && count < Math.Max(1, group.MinSelect))
                throw new BusinessRuleException("modifier_group_required", $"Escolha obrigatória: {group.Name}");
            if (count > 0 && count < group.MinSelect)
                throw new BusinessRuleException("modifier_group_min", $"{group.Name}: escolha pelo menos {group.MinSelect}");
            if (count > group.MaxSelect)
                throw new BusinessRuleException("modifier_group_max", $"{group.Name}: escolha no máximo {group.MaxSelect}");
        }

        // The unit price includes the variation delta but not the modifiers, which are returned as
        // a separate total.
        return new PricedSelection(product.Id, product.Name, variationId, variationName,
            unitPrice.Cents, modifierTotal.Cents, await ResolveStationAsync(product, setting, unitId, ct), priced);
    }

    public async Task<IReadOnlyList<CategoryResponse>> ListCategoriesAsync(CancellationToken ct)
        => await db.MenuCategories.AsNoTracking()
            .Where(c => c.OrganizationId == tenant.OrganizationId)
            .OrderBy(c => c.DisplayOrder).ThenBy(c => c.Name)
            .Select(c => new CategoryResponse(c.Id, c.Name, c.DisplayOrder, c.Active)).ToListAsync(ct);

    /// <summary>
    /// Lookups return empty sequences for products with no variations, groups or options, so the
    /// projection below needs no null checks.
    /// </summary>
    public async Task<IReadOnlyList<ProductResponse>> ListMenuAsync(CancellationToken ct)
    {
        var organizationId = tenant.OrganizationId;
        var unitId = tenant.UnitId;
        var products = await db.Products.AsNoTracking()
            .Where(p => p.OrganizationId == organizationId).OrderBy(p => p.Name).ToListAsync(ct);
        var categories = await db.MenuCategories.AsNoTracking()
            .Where(c => c.OrganizationId == organizationId).ToDictionaryAsync(c => c.Id, c => c.Name, ct);
        var settings = await db.ProductUnitSettings.AsNoTracking()
            .Where(s => s.RestaurantUnitId == unitId).ToDictionaryAsync(s => s.ProductId, ct);
        var windows = await db.ProductAvailabilityWindows.AsNoTracking()
            .Where(w => w.OrganizationId == organizationId).ToListAsync(ct);
        var variations = (await db.ProductVariations.AsNoTracking()
                .Where(v => v.OrganizationId == organizationId)
                .OrderBy(v => v.DisplayOrder).ThenBy(v => v.Name).ToListAsync(ct))
            .ToLookup(v => v.ProductId);
        var groups = (await db.ModifierGroups.AsNoTracking().Where(g => g.OrganizationId == organizationId)
                .OrderBy(g => g.DisplayOrder).ThenBy(g => g.Name).ToListAsync(ct)).ToLookup(g => g.ProductId);
        var options = (await db.ModifierOptions.AsNoTracking().Where(o => o.OrganizationId == organizationId)
                .OrderBy(o => o.DisplayOrder).ThenBy(o => o.Name).ToListAsync(ct)).ToLookup(o => o.ModifierGroupId);
        var zone = await UnitZoneAsync(ct);

        return products.Select(product =>
        {
            var setting = settings.GetValueOrDefault(product.Id);
            // The category name is null when the product's category is not among this
            // organization's categories.
            return new ProductResponse(product.Id, product.MenuCategoryId, categories.GetValueOrDefault(product.MenuCategoryId),
                product.Sku, product.Name, product.Description, EffectivePriceCents(product, setting),
                IsAvailableNow(product, setting, windows, zone), setting?.ProductionStationId,
                variations[product.Id].Select(v => new VariationResponse(v.Id, v.Name, v.PriceDeltaCents, v.Active)).ToList(),
                groups[product.Id].Select(g => new ModifierGroupResponse(g.Id, g.Name, g.MinSelect, g.MaxSelect, g.Required,
                    options[g.Id].Select(o => new OptionResponse(o.Id, o.Name, o.PriceDeltaCents, o.Active)).ToList())).ToList());
        }).ToList();
    }

    /// <summary>
    /// Single throws when the ID is not among this organization's products, instead of raising the
    /// NotFoundException used by PriceAsync.
    /// </summary>
    public async Task<ProductResponse> ProductAsync(Guid productId, CancellationToken ct)
        => (await ListMenuAsync(ct)).Single(p => p.Id == productId);

    /// <summary>
    /// A setting whose PriceCents is null falls back to the base price just as a missing setting
    /// does.
    /// </summary>
    public static long EffectivePriceCents(Product product, ProductUnitSetting? setting)
        => setting?.PriceCents ?? product.BasePriceCents;

    public bool IsAvailableNow(Product product, ProductUnitSetting? setting, IEnumerable<ProductAvailabilityWindow> windows, TimeZoneInfo zone)
    {
        // A missing setting counts as available; only an explicit Available of false blocks the
        // product.
        if (!product.Active || setting is { Available: false })
            return false;
        // Windows are filtered here because ListMenuAsync passes every window of the organization.
        var productWindows = windows.Where(w => w.ProductId == product.Id).ToList();
        if (productWindows.Count == 0)
            return true;

        var local = TimeZoneInfo.ConvertTime(time.GetUtcNow(), zone);
        // DayOfWeek numbers Sunday as 0, so it is mapped to 7 to give ISO numbering: Sunday
        // becomes 7 and Wednesday stays 3.
        var isoDay = local.DayOfWeek == DayOfWeek.Sunday ? 7 : (int)local.DayOfWeek;
        var clock = TimeOnly.FromTimeSpan(local.TimeOfDay);
        // The start is inclusive and the end exclusive: an 11:00 to 15:00 window matches at 14:59
        // but not at 15:00.
        return productWindows.Any(w => w.DayOfWeek == isoDay && clock >= w.StartsAt && clock < w.EndsAt);
    }

    private async Task<TimeZoneInfo> UnitZoneAsync(CancellationToken ct)
    {
        var unitId = tenant.UnitId;
        var unit = await db.RestaurantUnits.AsNoTracking().FirstOrDefaultAsync(u => u.Id == unitId, ct);
        // A unit that cannot be found makes all window checks run in UTC.
        return unit?.Zone() ?? TimeZoneInfo.Utc;
    }

    private async Task<Guid?> ResolveStationAsync(Product product, ProductUnitSetting? setting, Guid unitId, CancellationToken ct)
    {
        // The unit's station override wins over the product's default code. The code is looked up
        // only within this unit, and null is returned when no station matches.
        if (setting?.ProductionStationId is { } overrideStation)
            return overrideStation;
        if (product.DefaultStationCode is { } code)
            return await db.ProductionStations.AsNoTracking()
                .Where(s => s.RestaurantUnitId == unitId && s.Code == code).Select(s => (Guid?)s.Id)
                .FirstOrDefaultAsync(ct);
        return null;
    }
}
