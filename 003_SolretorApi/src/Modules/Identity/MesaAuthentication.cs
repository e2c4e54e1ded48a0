using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Authentication;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using Solretor.Api.Hosting;
using Solretor.Api.Infrastructure;
using Solretor.Api.Shared;

namespace Solretor.Api.Modules.Identity;

/// <summary>
/// The local session authentication (the "SessionAuth" of the design notes): an opaque token issued
/// by <see cref="AuthService"/>, sent as <c>Authorization: Bearer &lt;token&gt;</c> or, on the
/// realtime stream, in the HttpOnly cookie <c>solretor_rt</c>. Only the token's hash is stored.
/// </summary>
public static class MesaAuthentication
{
    /// <summary>Name of the authentication scheme (distinct from the print agents' "Agent").</summary>
    public const string Scheme = "MesaAuth";

    public const string BearerPrefix = "Bearer ";

    /// <summary>The realtime cookie set by the login route.</summary>
    public const string CookieName = "solretor_rt";

    /// <summary>
    /// SHA-256 of the token, in lower-case hex. Tokens are 256-bit random values, so a plain hash is
    /// enough: nothing short of the token itself maps to a stored row. Print-agent tokens and
    /// pairing codes use the same hash.
    /// </summary>
    public static string HashToken(string token)
        => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(token)));

    /// <summary>32 random bytes as unpadded URL-safe Base64, so the token travels in a header or cookie as is.</summary>
    public static string NewToken()
        => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>Registers the session scheme as the default one.</summary>
    public static AuthenticationBuilder AddMesaAuthentication(this IServiceCollection services)
        => services.AddAuthentication(Scheme)
            .AddScheme<AuthenticationSchemeOptions, MesaAuthenticationHandler>(Scheme, null);
}

/// <summary>
/// Turns a session token into the principal that <see cref="TenantContext"/> resolves: the claims
/// <see cref="MesaClaims.UserId"/>, <see cref="MesaClaims.OrganizationId"/> and
/// <see cref="MesaClaims.SessionId"/>. An unknown, revoked or expired token fails authentication
/// (401 on protected routes). Each use slides the expiry to Security:SessionIdleHours from now, never
/// past Security:SessionAbsoluteHours after the login.
/// </summary>
public sealed class MesaAuthenticationHandler(
    IOptionsMonitor<AuthenticationSchemeOptions> options,
    ILoggerFactory logger,
    UrlEncoder encoder,
    MesaDbContext db,
    TimeProvider time,
    IOptions<SolretorOptions> solretor)
    : AuthenticationHandler<AuthenticationSchemeOptions>(options, logger, encoder)
{
    // The expiry is written back at most this often per session, not on every request.
    private static readonly TimeSpan SlideStep = TimeSpan.FromMinutes(1);

    protected override async Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        var token = ReadToken(Request);
        if (token is null) return AuthenticateResult.NoResult();

        var hash = MesaAuthentication.HashToken(token);
        var session = await db.StaffSessions.AsNoTracking()
            .FirstOrDefaultAsync(s => s.TokenHash == hash, Context.RequestAborted);
        if (session is null) return AuthenticateResult.Fail("Sessão desconhecida.");

        var now = time.GetUtcNow();
        if (session.RevokedAt is not null) return AuthenticateResult.Fail("Sessão encerrada.");
        if (session.ExpiresAt <= now) return AuthenticateResult.Fail("Sessão expirada.");

        var security = solretor.Value.Security;
        var slid = Min(now.AddHours(security.SessionIdleHours), session.CreatedAt.AddHours(security.SessionAbsoluteHours));
        if (slid - session.ExpiresAt >= SlideStep)
        {
            // A set-based update keeps the session row out of the change tracker the request's own
            // work uses; a revocation committed meanwhile is not undone (RevokedAt is left alone).
            await db.StaffSessions.Where(s => s.Id == session.Id && s.RevokedAt == null)
                .ExecuteUpdateAsync(u => u.SetProperty(s => s.ExpiresAt, slid), Context.RequestAborted);
        }

        var identity = new ClaimsIdentity(
        [
            new Claim(MesaClaims.UserId, session.UserId.ToString()),
            new Claim(MesaClaims.OrganizationId, session.OrganizationId.ToString()),
            new Claim(MesaClaims.SessionId, session.Id.ToString())
        ], Scheme.Name, MesaClaims.UserId, ClaimTypes.Role);
        return AuthenticateResult.Success(new AuthenticationTicket(new ClaimsPrincipal(identity), Scheme.Name));
    }

    /// <summary>
    /// The bearer header wins; the cookie is only looked at when no Authorization header is sent.
    /// Another scheme in the header (the print agents' "Agent") is not this handler's business.
    /// </summary>
    private static string? ReadToken(HttpRequest request)
    {
        var header = request.Headers.Authorization.ToString();
        if (header.Length > 0)
        {
            if (!header.StartsWith(MesaAuthentication.BearerPrefix, StringComparison.OrdinalIgnoreCase)) return null;
            var bearer = header[MesaAuthentication.BearerPrefix.Length..].Trim();
            return bearer.Length == 0 ? null : bearer;
        }

        return request.Cookies.TryGetValue(MesaAuthentication.CookieName, out var cookie) && !string.IsNullOrWhiteSpace(cookie)
            ? cookie
            : null;
    }

    private static DateTimeOffset Min(DateTimeOffset a, DateTimeOffset b) => a <= b ? a : b;
}
