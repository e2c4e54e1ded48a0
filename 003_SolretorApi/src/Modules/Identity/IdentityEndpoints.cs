using Solretor.Api.Infrastructure;
using Solretor.Api.Modules.Tenancy;
using Solretor.Api.Shared;
using Solretor.Contracts;
using Solretor.ServiceDefaults;
using Microsoft.EntityFrameworkCore;

namespace Solretor.Api.Modules.Identity;

public static class IdentityEndpoints
{
    // Público, com limitador de tentativas — a senha não pode ser testada em loop.
    public static void MapAuthentication(this RouteGroupBuilder publicApi)
    {
        // The remote IP may be null, for example behind some hosting setups; it is passed through
        // as null.
        publicApi.MapPost("/auth/login", async (LoginRequest request, AuthService auth, HttpContext http, CancellationToken ct) =>
            {
                // O único ponto do sistema em que um token precisa viajar para o cliente depois
                // de ter nascido (SRS §3.2.4: HttpOnly, Secure, SameSite=Strict). Escopado ao
                // caminho do realtime — é só lá que ele importa, e um JS comprometido na origem
                // principal não consegue ler um cookie HttpOnly nem se ele alcançasse o escopo.
                var issued = await auth.LoginAsync(request, http.Connection.RemoteIpAddress?.ToString(), ct);

                // The cookie's Expires mirrors the session's ExpiresAt, so the browser drops it
                // when the session ends. Secure follows the request scheme, so over plain HTTP the
                // cookie is sent without the Secure flag.
                http.Response.Cookies.Append("solretor_rt", issued.Token, new CookieOptions
                {
                    HttpOnly = true,
                    SameSite = SameSiteMode.Strict,
                    Secure = http.Request.IsHttps,
                    Path = "/api/v1/realtime",
                    Expires = issued.Response.ExpiresAt
                });
                // Only the response body goes back in JSON; the token travels solely in the
                // cookie.
                return issued.Response;
            })
           .WithTags("Identity")
           .Validate<LoginRequest>()
           .RequireRateLimiting("login");

        // O caminho do terminal no deploy unitário: recepção e cozinha comem do mesmo endereço,
        // então "a unidade" sozinha não dá para resolver e o painel da cozinha cobriria o POS.
        // Recebe o id do aparelho, que o cliente manda no cabeçalho `X-Client-Id`; um id ilegível
        // segue como `Guid.Empty`.
        publicApi.MapGet("/terminals/welcome",
                (HttpContext http, TerminalWelcomeService welcome, CancellationToken ct) =>
                {
                    var raw = http.Request.Headers["X-Client-Id"].ToString();
                    // A missing or malformed X-Client-Id header is not rejected here; it reaches
                    // BuildAsync as Guid.Empty.
                    var deviceId = Guid.TryParse(raw, out var parsed) ? parsed : Guid.Empty;
                    return welcome.BuildAsync(deviceId, ct);
                })
           .WithTags("Identity")
           .RequireRateLimiting("login");
    }

    // Protegido. O id do usuário, da organização e do cargo NUNCA vêm da rota ou do corpo:
    // o primeiro nasce do token; os outros são resolvidos no servidor, a partir dele (RF16).
    public static void MapIdentity(this RouteGroupBuilder api)
    {
        // Só derruba a sessão que veio com a chamada. Cada aparelho tem a sua.
        api.MapPost("/auth/logout", async (TenantContext tenant, AuthService auth, HttpContext http, CancellationToken ct) =>
            {
                // Without a session id there is nothing to revoke on the server, but the realtime
                // cookie below is still cleared.
                if (tenant.SessionId is { } sessionId)
                    await auth.LogoutAsync(sessionId, ct);

                // O cookie do realtime morre pelo mesmo caminho em que foi emitido no login.
                http.Response.Cookies.Delete("solretor_rt", new CookieOptions { Path = "/api/v1/realtime" });

                return TypedResults.NoContent();
            })
           .WithTags("Identity");

        // Qual sessão é esta e até quando vale — a respeito dela mesma.
        api.MapGet("/auth/session", async (TenantContext tenant, MesaDbContext db, CancellationToken ct) =>
            {
                // Only requests authenticated by a local session carry a SessionId; any other kind
                // gets a 404 instead of a session description.
                if (tenant.SessionId is not { } sessionId)
                    throw new NotFoundException("Esta requisição não usa uma sessão local.");

                // FirstAsync throws if the row is gone, so a session deleted between
                // authentication and this read fails the request rather than returning null.
                var session = await db.StaffSessions.AsNoTracking().FirstAsync(s => s.Id == sessionId, ct);

                return new SessionInfo(session.Id, tenant.UserId, tenant.DisplayName, session.ClientKind,
                    session.CreatedAt, session.ExpiresAt);
            })
           .WithTags("Identity");

        api.MapGet("/me", MeAsync)
           .WithTags("Identity");

        api.MapGet("/staff/waiters", async (StaffDirectory staff, CancellationToken ct) => await staff.WaitersAsync(ct))
           .WithTags("Identity")
           .RequirePermission("service.read");

        var users = api.MapGroup("/users").WithTags("Identity");

        // Definir ou redefinir a senha de uma pessoa. O segredo vai no corpo e nunca volta.
        users.MapPut("/{userId:guid}/credential", async (Guid userId, SetCredentialRequest request, TenantContext tenant, AuthService auth, CancellationToken ct) =>
            {
                // The organization comes from the caller's context, never from the route, so the
                // userId is only resolved within the caller's own organization.
                await auth.SetCredentialAsync(tenant.OrganizationId, userId, request, ct);
                return TypedResults.NoContent();
            })
           .Validate<SetCredentialRequest>()
           .RequirePermission("user.manage");

        // Os vínculos de cargo.
        users.MapGet("/", async (UserAdmin admin, CancellationToken ct) => await admin.ListAsync(ct))
           .RequirePermission("user.manage");

        users.MapPost("/", async (GrantRequest request, UserAdmin admin, CancellationToken ct) =>
            {
                var membership = await admin.GrantAsync(request, ct);
                // The Location header points at the collection, not at the new membership.
                return TypedResults.Created($"/api/v1/users", membership);
            })
           .Validate<GrantRequest>()
           .RequirePermission("user.manage");

        users.MapDelete("/memberships/{id:guid}", async (Guid id, UserAdmin admin, CancellationToken ct) =>
            {
                await admin.RevokeAsync(id, ct);
                return TypedResults.NoContent();
            })
           .RequirePermission("user.manage");

        // Quem é a pessoa — independente de onde trabalha.
        var people = api.MapGroup("/people").WithTags("Identity");

        people.MapGet("/", async (PeopleAdmin admin, CancellationToken ct) => await admin.ListAsync(ct))
              .RequirePermission("user.manage");

        people.MapPost("/", async (PersonRequest request, PeopleAdmin admin, CancellationToken ct) =>
            {
                var person = await admin.CreateAsync(request, ct);
                // As with memberships, Location is the collection path.
                return TypedResults.Created($"/api/v1/people", person);
            })
           .Validate<PersonRequest>()
           .RequirePermission("user.manage");

        people.MapPut("/{userId:guid}", async (Guid userId, PersonUpdateRequest request, PeopleAdmin admin, CancellationToken ct)
                => await admin.UpdateAsync(userId, request, ct))
           .Validate<PersonUpdateRequest>()
           .RequirePermission("user.manage");

        people.MapPut("/{userId:guid}/access", async (Guid userId, AccessRequest request, PeopleAdmin admin, CancellationToken ct)
                => await admin.GrantAsync(userId, request, ct))
           .Validate<AccessRequest>()
           .RequirePermission("user.manage");

        people.MapDelete("/{userId:guid}/access", async (Guid userId, PeopleAdmin admin, CancellationToken ct)
                => await admin.RevokeAsync(userId, ct))
           .RequirePermission("user.manage");

        // Derruba as sessões de uma pessoa da organização e devolve quantas foram revogadas.
        users.MapPost("/{userId:guid}/sessions/revoke",
                async (Guid userId, TenantContext tenant, AuthService auth, CancellationToken ct) =>
                {
                    // Scoped to the caller's organization in the same way; the count returned is
                    // what AuthService reports as revoked.
                    var revoked = await auth.RevokeSessionsAsync(tenant.OrganizationId, userId, ct);
                    return new RevokedSessionsResponse(revoked);
                })
           .RequirePermission("user.manage");
    }

    // As unidades saem do BANCO, NUNCA do token: valem os vínculos em vigor da pessoa nesta
    // organização. O nome fantasia pode vir nulo se a organização não for encontrada ou não o tiver.
    private static async Task<MeResponse> MeAsync(
        TenantContext tenant, MesaDbContext db, TimeProvider time, CancellationToken ct)
    {
        // FirstOrDefault rather than First: a missing organization only leaves TradeName null
        // instead of failing the whole profile.
        var organization = await db.Organizations.AsNoTracking()
            .FirstOrDefaultAsync(o => o.Id == tenant.OrganizationId, ct);

        var memberships = await db.Memberships.AsNoTracking()
            .Where(m => m.UserId == tenant.UserId && m.OrganizationId == tenant.OrganizationId)
            .InForce(time.GetUtcNow())
            .ToListAsync(ct);

        // Com um vínculo `Unit = null` na lista, a organização inteira está na mão e as unidades
        // que vieram junto são redundância — não restrição. Sem ele, as que estão na lista são o que
        // conta. Só as unidades VIVAS: uma unidade desativada não abre para ninguém.
        var allOrganization = memberships.Any(m => m.RestaurantUnitId is null);

        // Distinct keeps a unit that appears in several memberships from being listed twice; the
        // list is then translated to an IN filter on the unit id.
        var scopedUnits = memberships
            .Where(m => m.RestaurantUnitId is not null)
            .Select(m => m.RestaurantUnitId!.Value)
            .Distinct()
            .ToList();

        // The allOrganization flag is evaluated inside the query, so one membership with no unit
        // returns every active unit of the organization; otherwise only the listed ones. With no
        // memberships in force, the list comes back empty.
        var units = await db.RestaurantUnits.AsNoTracking()
            .Where(u => u.OrganizationId == tenant.OrganizationId
                && u.Active
                && (allOrganization || scopedUnits.Contains(u.Id)))
            .OrderBy(u => u.Name)
            .Select(u => new UnitSummary(u.Id, u.Slug, u.Name, u.Timezone, u.Currency,
                u.ProductionSlaMinutes, u.ShowTableValues, u.KitchenNotice, u.ServiceFeeRate))
            .ToListAsync(ct);

        // Roles and permissions are sorted so the response is stable across calls regardless of
        // the set's internal order.
        return new MeResponse(tenant.UserId, tenant.Subject, tenant.DisplayName, tenant.OrganizationId,
            organization?.TradeName, tenant.UnitIdOrNull, units,
            tenant.Roles.Order().ToList(), tenant.Permissions.Order().ToList());
    }
}
