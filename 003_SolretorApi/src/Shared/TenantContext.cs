/*
 * Builds a per-request tenant scope from the authenticated principal's claims and the database,
 * then exposes it through guarded accessors. The middleware calls ResolveAsync only for
 * authenticated requests. ResolveAsync loads the active user and the memberships in force, then
 * picks the organization and the optional unit. It then collects the roles whose memberships fit
 * that scope and asks the permission catalog for their permissions. Every accessor except
 * IsAuthenticated reads through Required, so an unresolved context raises an unauthorized error
 * instead of returning empty values.
 */
using System.Security.Claims;
using Solretor.Api.Infrastructure;
using Solretor.Api.Modules.Identity;
using Solretor.Api.Modules.Tenancy;
using Microsoft.EntityFrameworkCore;
using Solretor.ServiceDefaults;

namespace Solretor.Api.Shared;

// Contexto do tenant desta requisição: quem é o principal, em qual organização
// e em qual unidade atua, e os papéis e permissões efetivos naquele escopo.
//
// É resolvido uma vez por requisição depois da autenticação, pelo
// TenantResolutionMiddleware, e depois lido por endpoints e services.
//
// Um membership pode cobrir a organização toda (RestaurantUnitId nulo); a
// requisição declara em qual unidade quer atuar pelo header X-Unit-Id ou pelo
// parâmetro unitId. UnitId exige uma unidade resolvida.
public sealed class TenantContext
{
    public const string UnitHeader = "X-Unit-Id";
    public const string OrganizationHeader = "X-Organization-Id";

    /// <summary>
    /// Stays null until ResolveAsync or Use assigns it, and a null value is what makes
    /// IsAuthenticated false.
    /// </summary>
    private TenantScope? scope;

    public bool IsAuthenticated => scope is not null;

    /// <summary>
    /// The throw carries the code "unauthenticated", so reading any member before resolution fails
    /// as an authentication error rather than yielding Guid.Empty or empty sets.
    /// </summary>
    private TenantScope Required =>
        scope ?? throw new Solretor.ServiceDefaults.UnauthorizedException("Autenticação necessária.", "unauthenticated");

    public Guid UserId => Required.UserId;

    public string Subject => Required.Subject;

    public string DisplayName => Required.DisplayName;

    public Guid OrganizationId => Required.OrganizationId;

    public Guid? SessionId => Required.SessionId;

    /// <summary>
    /// The throw happens when several units were possible and none was requested; callers that
    /// accept an organization-wide scope read UnitIdOrNull instead.
    /// </summary>
    public Guid UnitId
    {
        get
        {
            if (Required.RestaurantUnitId is null)
            {
                throw new AccessDeniedException(
                    "Nenhuma unidade selecionada. Envie o cabeçalho X-Unit-Id "
                    + "com uma unidade que você pode acessar.");
            }

            return Required.RestaurantUnitId.Value;
        }
    }

    public Guid? UnitIdOrNull => Required.RestaurantUnitId;

    public IReadOnlySet<string> Roles => Required.Roles;

    public IReadOnlySet<string> Permissions => Required.Permissions;

    public bool HasPermission(string permission) => Required.Permissions.Contains(permission);

    public void RequirePermission(string permission)
    {
        if (!HasPermission(permission))
        {
            throw new AccessDeniedException("Permissão necessária: " + permission);
        }
    }

    public void RequireSameOrganization(Guid rowOrganizationId)
    {
        if (rowOrganizationId != OrganizationId)
        {
            throw new AccessDeniedException("O recurso pertence a outra organização.");
        }
    }

    /// <summary>
    /// Reads UnitId, so with no unit selected this throws the missing-unit error before any
    /// comparison is made.
    /// </summary>
    public void RequireSameUnit(Guid rowUnitId)
    {
        if (rowUnitId != UnitId)
        {
            throw new AccessDeniedException("O recurso pertence a outra unidade.");
        }
    }

    // ---- resolução -------------------------------------------------------
    internal void Use(TenantScope value)
    {
        scope = value;
    }

    internal async Task ResolveAsync(HttpContext http, MesaDbContext db, PermissionCatalog catalog, CancellationToken ct)
    {
        var principal = http.User;
        // A missing or unparseable uid claim is not an error here; the scope stays null and any
        // later accessor throws.
        if (principal.Identity?.IsAuthenticated != true
            || !Guid.TryParse(principal.FindFirstValue("solretor:uid"), out var userId))
        {
            return;
        }

        // A missing user and an inactive user get the same message, so the response does not tell
        // them apart.
        var user = await db.AppUsers.AsNoTracking().FirstOrDefaultAsync(u => u.Id == userId, ct)
            ?? throw new Solretor.ServiceDefaults.UnauthorizedException("Usuário desconhecido ou inativo.", "unauthenticated");
        if (!user.Active)
        {
            throw new Solretor.ServiceDefaults.UnauthorizedException("Usuário desconhecido ou inativo.", "unauthenticated");
        }

        var now = http.RequestServices.GetRequiredService<TimeProvider>().GetUtcNow();
        // Ordering by CreatedAt makes memberships[0] the oldest membership, which
        // ResolveOrganization uses as the fallback organization.
        var memberships = await db.Memberships.AsNoTracking()
            .Where(m => m.UserId == userId)
            .InForce(now)
            .OrderBy(m => m.CreatedAt)
            .ToListAsync(ct);
        if (memberships.Count == 0)
        {
            throw new AccessDeniedException("Usuário sem vínculo ativo.");
        }

        // An organization claim in the session pins the organization, and ResolveOrganization
        // rejects a header that asks for a different one.
        Guid? sessionOrganization = Guid.TryParse(principal.FindFirstValue("solretor:org"), out var org)
            ? org
            : null;
        var organizationId = ResolveOrganization(http, memberships, sessionOrganization);
        var unitId = await ResolveUnitAsync(http, db, organizationId, memberships, ct);

        // Papéis cujo vínculo cobre o escopo pedido: sem unidade basta a
        // organização; com unidade, o vínculo precisa cobri-la.
        var roles = new HashSet<string>(StringComparer.Ordinal);
        // With no unit, every membership in the organization contributes its role; with a unit,
        // only memberships whose Covers check passes do. The set is ordinal, so duplicate role
        // codes from several memberships collapse into one entry.
        foreach (var membership in memberships)
        {
            if (unitId is null
                    ? membership.OrganizationId == organizationId
                    : membership.Covers(organizationId, unitId.Value))
            {
                roles.Add(membership.RoleCode);
            }
        }

        if (roles.Count == 0)
        {
            throw new AccessDeniedException("Usuário sem papel no escopo pedido.");
        }

        // The sid claim is optional and becomes null when absent or invalid, and the permissions
        // come from the union of the collected roles.
        scope = new TenantScope(user.Id, user.Subject, user.DisplayName,
            organizationId, unitId,
            Guid.TryParse(principal.FindFirstValue("solretor:sid"), out var sessionId) ? sessionId : null,
            roles, await catalog.PermissionsOfAsync(roles, ct));
    }

    /// <summary>
    /// Precedence is the session claim, then the header or query value, then the oldest membership.
    /// For example, a session for A with no header gives A, and a session for A with a header
    /// asking for B is denied.
    /// </summary>
    private static Guid ResolveOrganization(HttpContext http, List<Membership> memberships, Guid? sessionOrganization)
    {
        var requested = ScopeId(http, OrganizationHeader, "organizationId");
        if (sessionOrganization is { } session)
        {
            if (requested is { } r && r != session)
            {
                throw new AccessDeniedException("Sessão pertence a outra organização.");
            }

            requested = session;
        }

        if (requested is { } organizationId)
        {
            // The membership check also runs on the session organization, so a stale session claim
            // without a membership in force is denied.
            if (memberships.All(m => m.OrganizationId != organizationId))
            {
                throw new AccessDeniedException("Sem vínculo com a organização pedida.");
            }

            return organizationId;
        }

        return memberships[0].OrganizationId;
    }

    private static async Task<Guid?> ResolveUnitAsync(
        HttpContext http, MesaDbContext db, Guid organizationId,
        List<Membership> memberships, CancellationToken ct)
    {
        // A requested unit must exist, belong to the resolved organization and be covered by some
        // membership; this branch does not look at the unit's Active flag.
        if (ScopeId(http, UnitHeader, "unitId") is { } requested)
        {
            var unit = await db.RestaurantUnits.AsNoTracking()
                .FirstOrDefaultAsync(u => u.Id == requested, ct);
            if (unit is null || unit.OrganizationId != organizationId
                || !memberships.Any(m => m.Covers(organizationId, requested)))
            {
                throw new AccessDeniedException("Sem acesso à unidade pedida.");
            }

            return requested;
        }

        // Sem unidade na requisição: se o vínculo cobre a organização inteira
        // e ela tem uma única unidade ativa, essa unidade vira o padrão. O
        // mesmo vale quando os vínculos cobrem uma única unidade. Com mais de
        // uma unidade possível, a unidade fica nula e UnitId a exige.
        var organizationWide = memberships.Any(
            m => m.OrganizationId == organizationId && m.RestaurantUnitId is null);
        if (organizationWide)
        {
            // Take(2) is enough to tell one unit from several. With three active units only two
            // rows come back and the result is null.
            var units = await db.RestaurantUnits.AsNoTracking()
                .Where(u => u.OrganizationId == organizationId && u.Active)
                .OrderBy(u => u.Id)
                .Select(u => u.Id)
                .Take(2)
                .ToListAsync(ct);
            return units.Count == 1 ? units[0] : null;
        }

        // Distinct makes two memberships on the same unit count as one unit, so that unit still
        // becomes the default.
        var scoped = memberships
            .Where(m => m.OrganizationId == organizationId && m.RestaurantUnitId is not null)
            .Select(m => m.RestaurantUnitId!.Value)
            .Distinct()
            .ToList();
        return scoped.Count == 1 ? scoped[0] : null;
    }

    private static Guid? ScopeId(HttpContext http, string header, string query)
    {
        // The header wins, and the query value is read only when the header is empty or
        // whitespace; an unparseable value from either source produces an error that names the
        // header.
        var raw = http.Request.Headers[header].ToString();
        if (string.IsNullOrWhiteSpace(raw))
        {
            raw = http.Request.Query[query].ToString();
        }

        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        return Guid.TryParse(raw.Trim(), out var value)
            ? value
            : throw new AccessDeniedException("Cabeçalho " + header + " inválido.");
    }
}

public sealed class TenantResolutionMiddleware
{
    private readonly RequestDelegate next;

    public TenantResolutionMiddleware(RequestDelegate next)
    {
        this.next = next;
    }

    /// <summary>
    /// The scoped TenantContext, the database context and the catalog are injected per request as
    /// method parameters. If resolution throws, the exception propagates and the rest of the
    /// pipeline is not run.
    /// </summary>
    public async Task InvokeAsync(HttpContext context, TenantContext tenant, MesaDbContext db, PermissionCatalog catalog)
    {
        if (context.User.Identity?.IsAuthenticated == true)
        {
            await tenant.ResolveAsync(context, db, catalog, context.RequestAborted);
        }

        await next(context);
    }
}
