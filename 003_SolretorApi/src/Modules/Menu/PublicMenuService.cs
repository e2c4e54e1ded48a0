using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using Solretor.Api.Infrastructure;
using Solretor.Api.Modules.Payments;
using Solretor.Api.Shared;
using Solretor.Contracts;
using Solretor.ServiceDefaults;
using Microsoft.EntityFrameworkCore;

namespace Solretor.Api.Modules.Menu;

/// <summary>
/// The public QR menu of a unit: a snapshot of the menu (<see cref="PublishedMenuRequest"/>) sent to
/// the menu host configured in <c>Solretor:PublicMenu:Endpoint</c> (an HTTP address that stores it
/// with <c>PUT {Endpoint}/{unitId}</c>, removes it with DELETE, and may answer <c>{"url": ...}</c>
/// with the public address; otherwise the stored resource's own address is the public one).
/// <c>Solretor:PublicMenu:Token</c>, when set, goes as a bearer token. Without an endpoint nothing is
/// sent anywhere: the menu cannot be turned on and the status says why.
/// </summary>
public sealed class PublicMenuService(
    MesaDbContext db,
    TenantContext tenant,
    UnitOfWork unitOfWork,
    AuditWriter audit,
    MenuCatalog catalog,
    IHttpClientFactory clients,
    IConfiguration configuration,
    TimeProvider time,
    ILogger<PublicMenuService> log)
{
    public const string HttpClientName = "public-menu";
    public const string EndpointKey = "Solretor:PublicMenu:Endpoint";
    public const string TokenKey = "Solretor:PublicMenu:Token";

    private const string NotConfigured =
        "Nenhum servidor de cardápio público configurado (Solretor:PublicMenu:Endpoint): o cardápio público fica desligado.";

    private static readonly string[] Days = ["", "Seg", "Ter", "Qua", "Qui", "Sex", "Sáb", "Dom"];

    /// <summary>The unit's public menu. It only counts as on when a publication target exists.</summary>
    public async Task<PublicMenuStatusResponse> StatusAsync(CancellationToken ct)
    {
        var unitId = tenant.UnitId;
        var setting = await db.Set<PublicMenuSetting>().AsNoTracking().FirstOrDefaultAsync(s => s.RestaurantUnitId == unitId, ct);
        if (Target() is null)
            return new PublicMenuStatusResponse(false, setting?.Url, null, setting?.PublishedAt, setting?.LastAttemptAt, NotConfigured);
        if (setting is null)
            return new PublicMenuStatusResponse(false, null, null, null, null, null);

        return new PublicMenuStatusResponse(setting.Enabled, setting.Url,
            setting.Enabled && setting.Url is not null ? PixCode.Modules(setting.Url) : null,
            setting.PublishedAt, setting.LastAttemptAt, setting.LastError);
    }

    /// <summary>
    /// Turns the unit's public menu on or off. Turning it on does not publish (that is
    /// <see cref="PublishNowAsync"/> or the periodic worker); turning it off takes the published
    /// menu down from the host.
    /// </summary>
    public async Task<PublicMenuStatusResponse> SetEnabledAsync(bool enabled, CancellationToken ct)
    {
        if (enabled && Target() is null)
            throw new BusinessRuleException("public_menu_unconfigured", NotConfigured);

        var unitId = tenant.UnitId;
        await unitOfWork.RunAsync<bool>(async token =>
        {
            var setting = await db.Set<PublicMenuSetting>().FirstOrDefaultAsync(s => s.RestaurantUnitId == unitId, token);
            if (setting is null)
            {
                setting = new PublicMenuSetting { RestaurantUnitId = unitId, OrganizationId = tenant.OrganizationId };
                db.Set<PublicMenuSetting>().Add(setting);
            }
            else if (setting.Enabled == enabled)
            {
                return false;
            }

            setting.Enabled = enabled;
            audit.Record("UPDATE", nameof(PublicMenuSetting), unitId, enabled ? "cardápio público ligado" : "cardápio público desligado",
                null, new { Enabled = enabled });
            await db.SaveChangesAsync(token);
            return true;
        }, ct);

        if (!enabled)
            await UnpublishAsync(unitId, ct);
        return await StatusAsync(ct);
    }

    /// <summary>Publishes the current unit's menu now, even if unchanged since the last publication.</summary>
    public async Task<PublicMenuStatusResponse> PublishNowAsync(CancellationToken ct)
    {
        if (Target() is null)
            throw new BusinessRuleException("public_menu_unconfigured", NotConfigured);

        var unitId = tenant.UnitId;
        var enabled = await db.Set<PublicMenuSetting>().AsNoTracking()
            .AnyAsync(s => s.RestaurantUnitId == unitId && s.Enabled, ct);
        if (!enabled)
            throw new BusinessRuleException("public_menu_disabled", "Ligue o cardápio público antes de publicar.");

        await PublishCoreAsync(unitId, force: true, ct);
        return await StatusAsync(ct);
    }

    /// <summary>
    /// Publishes one unit's menu if it is on and its content changed since the last publication
    /// (the periodic worker). Works without a request: it reads the unit directly, not the tenant.
    /// A refusal of the host is recorded on the setting (LastError) rather than thrown.
    /// </summary>
    public Task PublishAsync(Guid unitId, CancellationToken ct) => PublishCoreAsync(unitId, force: false, ct);

    private async Task PublishCoreAsync(Guid unitId, bool force, CancellationToken ct)
    {
        var setting = await db.Set<PublicMenuSetting>().FirstOrDefaultAsync(s => s.RestaurantUnitId == unitId, ct);
        if (setting is null || !setting.Enabled) return;

        var now = time.GetUtcNow();
        var target = Target();
        if (target is null)
        {
            setting.LastAttemptAt = now;
            setting.LastError = NotConfigured;
            await db.SaveChangesAsync(ct);
            return;
        }

        var body = JsonSerializer.SerializeToUtf8Bytes(await BuildAsync(unitId, ct), MesaJson.Options);
        var hash = Convert.ToHexStringLower(SHA256.HashData(body));
        // Unchanged content already online is not sent again on every tick.
        if (!force && hash == setting.ContentHash && setting.Url is not null && setting.LastError is null) return;

        setting.LastAttemptAt = now;
        try
        {
            using var request = Request(HttpMethod.Put, target, unitId);
            request.Content = new ByteArrayContent(body);
            request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            using var response = await clients.CreateClient(HttpClientName).SendAsync(request, ct);
            if (!response.IsSuccessStatusCode)
                throw new HttpRequestException($"o servidor do cardápio respondeu {(int)response.StatusCode}");

            setting.Url = await PublicUrlAsync(response, ct) ?? request.RequestUri!.ToString();
            setting.ContentHash = hash;
            setting.PublishedAt = now;
            setting.LastError = null;
        }
        catch (Exception failure) when (failure is HttpRequestException or JsonException
                                        || (failure is TaskCanceledException && !ct.IsCancellationRequested))
        {
            log.LogWarning(failure, "Public menu of unit {UnitId} was not published", unitId);
            setting.LastError = "Falha ao publicar o cardápio: " + failure.Message;
        }
        await db.SaveChangesAsync(ct);
    }

    /// <summary>Takes the published menu down from the host, best effort: a failure stays in LastError.</summary>
    private async Task UnpublishAsync(Guid unitId, CancellationToken ct)
    {
        var setting = await db.Set<PublicMenuSetting>().FirstOrDefaultAsync(s => s.RestaurantUnitId == unitId, ct);
        var target = Target();
        if (setting?.Url is null || target is null) return;

        setting.LastAttemptAt = time.GetUtcNow();
        try
        {
            using var request = Request(HttpMethod.Delete, target, unitId);
            using var response = await clients.CreateClient(HttpClientName).SendAsync(request, ct);
            if (!response.IsSuccessStatusCode && response.StatusCode != System.Net.HttpStatusCode.NotFound)
                throw new HttpRequestException($"o servidor do cardápio respondeu {(int)response.StatusCode}");

            setting.Url = null;
            setting.ContentHash = null;
            setting.PublishedAt = null;
            setting.LastError = null;
        }
        catch (Exception failure) when (failure is HttpRequestException
                                        || (failure is TaskCanceledException && !ct.IsCancellationRequested))
        {
            log.LogWarning(failure, "Public menu of unit {UnitId} was not taken down", unitId);
            setting.LastError = "Falha ao retirar o cardápio publicado: " + failure.Message;
        }
        await db.SaveChangesAsync(ct);
    }

    /// <summary>The menu as guests see it: active categories and products, unit prices and today's availability.</summary>
    private async Task<PublishedMenuRequest> BuildAsync(Guid unitId, CancellationToken ct)
    {
        var unit = await db.RestaurantUnits.AsNoTracking().FirstAsync(u => u.Id == unitId, ct);
        var organizationId = unit.OrganizationId;
        var categories = await db.MenuCategories.AsNoTracking()
            .Where(c => c.OrganizationId == organizationId && c.Active)
            .OrderBy(c => c.DisplayOrder).ThenBy(c => c.Name).ToListAsync(ct);
        var products = (await db.Products.AsNoTracking()
                .Where(p => p.OrganizationId == organizationId && p.Active).OrderBy(p => p.Name).ToListAsync(ct))
            .ToLookup(p => p.MenuCategoryId);
        var settings = await db.ProductUnitSettings.AsNoTracking()
            .Where(s => s.RestaurantUnitId == unitId).ToDictionaryAsync(s => s.ProductId, ct);
        var windows = await db.ProductAvailabilityWindows.AsNoTracking()
            .Where(w => w.OrganizationId == organizationId).ToListAsync(ct);
        var variations = (await db.ProductVariations.AsNoTracking()
                .Where(v => v.OrganizationId == organizationId && v.Active)
                .OrderBy(v => v.DisplayOrder).ThenBy(v => v.Name).ToListAsync(ct))
            .ToLookup(v => v.ProductId);
        var groups = (await db.ModifierGroups.AsNoTracking().Where(g => g.OrganizationId == organizationId)
                .OrderBy(g => g.DisplayOrder).ThenBy(g => g.Name).ToListAsync(ct)).ToLookup(g => g.ProductId);
        var options = (await db.ModifierOptions.AsNoTracking().Where(o => o.OrganizationId == organizationId && o.Active)
                .OrderBy(o => o.DisplayOrder).ThenBy(o => o.Name).ToListAsync(ct)).ToLookup(o => o.ModifierGroupId);
        var zone = unit.Zone();

        var published = categories.Select(category => new PublishedCategory(category.Name,
                products[category.Id].Select(product =>
                {
                    var setting = settings.GetValueOrDefault(product.Id);
                    var price = MenuCatalog.EffectivePriceCents(product, setting);
                    return new PublishedProduct(product.Name, product.Description ?? "", price,
                        catalog.IsAvailableNow(product, setting, windows, zone),
                        variations[product.Id].Select(v => new PublishedVariation(v.Name, price + v.PriceDeltaCents)).ToList(),
                        groups[product.Id]
                            .Select(g => new PublishedOptionGroup(g.Name, g.MinSelect, g.MaxSelect,
                                options[g.Id].Select(o => new PublishedOption(o.Name, o.PriceDeltaCents)).ToList()))
                            .Where(g => g.Choices.Count > 0)
                            .ToList(),
                        windows.Where(w => w.ProductId == product.Id)
                            .OrderBy(w => w.DayOfWeek).ThenBy(w => w.StartsAt)
                            .Select(w => $"{Day(w.DayOfWeek)} {w.StartsAt:HH\\:mm}–{w.EndsAt:HH\\:mm}")
                            .ToList());
                }).ToList()))
            // A category with nothing to offer is left out of the guests' menu.
            .Where(c => c.Products.Count > 0)
            .ToList();

        return new PublishedMenuRequest(unit.Id, unit.Name, published);
    }

    private static string Day(short isoDay) => isoDay is >= 1 and <= 7 ? Days[isoDay] : isoDay.ToString();

    /// <summary>The configured menu host, as a base address ending in '/'; null when none (or not HTTP).</summary>
    private Uri? Target()
    {
        var endpoint = configuration[EndpointKey]?.Trim();
        if (string.IsNullOrEmpty(endpoint)) return null;
        if (!endpoint.EndsWith('/')) endpoint += "/";
        return Uri.TryCreate(endpoint, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
            ? uri
            : null;
    }

    private HttpRequestMessage Request(HttpMethod method, Uri target, Guid unitId)
    {
        var request = new HttpRequestMessage(method, new Uri(target, unitId.ToString()));
        if (configuration[TokenKey] is { Length: > 0 } token)
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return request;
    }

    /// <summary>The "url" the host may answer with; null when the body has none.</summary>
    private static async Task<string?> PublicUrlAsync(HttpResponseMessage response, CancellationToken ct)
    {
        var text = await response.Content.ReadAsStringAsync(ct);
        if (string.IsNullOrWhiteSpace(text)) return null;
        using var document = JsonDocument.Parse(text);
        return document.RootElement.ValueKind == JsonValueKind.Object
               && document.RootElement.TryGetProperty("url", out var url) && url.ValueKind == JsonValueKind.String
               && Uri.TryCreate(url.GetString(), UriKind.Absolute, out _)
            ? url.GetString()
            : null;
    }
}
