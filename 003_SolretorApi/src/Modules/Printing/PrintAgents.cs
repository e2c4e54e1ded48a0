/*
 * Pairs local print agents with a restaurant unit and authenticates their later requests. An admin
 * creates a one-use pairing code that expires after 30 minutes; only its hash is stored. The agent
 * redeems the code through PairAsync and receives a random secret, whose hash is saved on a new
 * PrintAgent. Each later request sends "Agent <secret>", and AuthenticateAsync matches it against
 * non-revoked agents. ListAsync derives online status from LastSeenAt, and RevokeAsync sets
 * RevokedAt, after which authentication returns null.
 */
using System.Security.Cryptography;
using Solretor.Api.Infrastructure;
using Solretor.Api.Modules.Identity;
using Solretor.Api.Shared;
using Solretor.Contracts;
using Solretor.ServiceDefaults;
using Microsoft.EntityFrameworkCore;

namespace Solretor.Api.Modules.Printing;

/// <summary>Pareamento e autenticação dos agentes locais (ADR-005).</summary>
public sealed class PrintAgents(MesaDbContext db, TenantContext tenant, UnitOfWork unitOfWork,
    AuditWriter audit, TimeProvider time)
{
    /// <summary>Esquema do header Authorization do agente — distingue da sessão (MesaAuth) e do dispositivo (Device).</summary>
    public const string Scheme = "Agent";
    /// <summary>
    /// The alphabet has 32 symbols and leaves out I, L, O and U, so 8 random characters give 32^8 =
    /// 2^40 possible codes.
    /// </summary>
    private const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";
    private static readonly TimeSpan CodeLifetime = TimeSpan.FromMinutes(30);
    private static readonly TimeSpan OnlineWindow = TimeSpan.FromMinutes(1);

    public Task<PrintAgentPairingResponse> CreatePairingCodeAsync(CancellationToken ct) =>
        unitOfWork.RunAsync<PrintAgentPairingResponse>(token =>
        {
            // Only the normalized code is hashed. A user who types "imp ab12 cd34" in lower case
            // with spaces still produces the same hash.
            var code = "IMP-" + RandomNumberGenerator.GetString(Alphabet, 4) + "-" + RandomNumberGenerator.GetString(Alphabet, 4);
            var now = time.GetUtcNow();
            db.PrintAgentPairings.Add(new PrintAgentPairing
            {
                Id = Guid.CreateVersion7(), OrganizationId = tenant.OrganizationId,
                RestaurantUnitId = tenant.UnitId, CodeHash = MesaAuthentication.HashToken(Normalize(code)),
                CreatedAt = now, ExpiresAt = now + CodeLifetime
            });
            audit.Record("CREATE", "PrintAgentPairing", entityId: null, after: new { expiresAt = now + CodeLifetime });
            return Task.FromResult(new PrintAgentPairingResponse(code, now + CodeLifetime));
        }, ct);

    public Task<PrintAgentPairedResponse> PairAsync(PrintAgentPairRequest request, CancellationToken ct) =>
        unitOfWork.RunAsync<PrintAgentPairedResponse>(async token =>
        {
            var now = time.GetUtcNow();
            var hash = MesaAuthentication.HashToken(Normalize(request.Code));
            var pairing = await db.PrintAgentPairings.FirstOrDefaultAsync(p => p.CodeHash == hash, token);
            // Unknown, used and expired codes all give the same error, so the caller cannot tell
            // which case applied.
            if (pairing is null || pairing.UsedAt is not null || pairing.ExpiresAt <= now)
            {
                throw new BusinessRuleException("print_agent_code_invalid",
                    "Código de pareamento inválido, já usado ou vencido. Gere outro na tela de impressoras.");
            }
            // 32 random bytes become URL-safe base64 with no padding, prefixed "pa_". Only the
            // hash is stored, so this response is the only place the clear secret appears.
            var secret = "pa_" + Convert.ToBase64String(RandomNumberGenerator.GetBytes(32))
                .TrimEnd('=').Replace('+', '-').Replace('/', '_');
            var agent = new PrintAgent
            {
                Id = Guid.CreateVersion7(), OrganizationId = pairing.OrganizationId,
                RestaurantUnitId = pairing.RestaurantUnitId, Name = request.Name.Trim(),
                TokenHash = MesaAuthentication.HashToken(secret), CreatedAt = now, LastSeenAt = now
            };
            db.PrintAgents.Add(agent);
            // Setting UsedAt in the same unit of work as the agent insert means a second
            // redemption of the code fails the UsedAt check.
            pairing.UsedAt = now;
            pairing.AgentId = agent.Id;
            // FirstAsync throws if the pairing's unit row is missing.
            var unitName = await db.RestaurantUnits.Where(u => u.Id == agent.RestaurantUnitId).Select(u => u.Name).FirstAsync(token);
            return new PrintAgentPairedResponse(agent.Id, agent.Name, secret, unitName);
        }, ct);

    /// <summary>Resolve o agente do header sem sessão — token em banco, revogável na hora (ADR-005). Fora do
    /// UnitOfWork (filtro por query string, como SessionAuth): toca last_seen_at por conta própria, throttled.</summary>
    public async Task<PrintAgent?> AuthenticateAsync(HttpRequest request, CancellationToken ct)
    {
        var header = request.Headers.Authorization.ToString();
        // The scheme match is ordinal and case-sensitive and needs exactly one space. Any other
        // header gives null rather than an error.
        if (!header.StartsWith(Scheme + " ", StringComparison.Ordinal)) return null;
        var hash = MesaAuthentication.HashToken(header[(Scheme.Length + 1)..].Trim());
        var agent = await db.PrintAgents.FirstOrDefaultAsync(p => p.TokenHash == hash && p.RevokedAt == null, ct);
        if (agent is null) return null;

        var now = time.GetUtcNow();
        // The write is throttled. If the agent was last seen 10 s ago, nothing is saved; after 16
        // s, LastSeenAt is written.
        if (agent.LastSeenAt is null || now - agent.LastSeenAt > TimeSpan.FromSeconds(15))
        {
            agent.LastSeenAt = now;
            try
            {
                await db.SaveChangesAsync(ct);
            }
            catch (DbUpdateConcurrencyException)
            {
                // Outra requisição em voo escreveu antes — sem perda, é só cadência do last_seen_at.
            }
        }
        // Clearing the tracker detaches the returned agent, so later SaveChanges calls on this
        // context do not write it.
        db.ChangeTracker.Clear();
        return agent;
    }

    public async Task<IReadOnlyList<PrintAgentResponse>> ListAsync(CancellationToken ct)
    {
        var unitId = tenant.UnitId;
        var now = time.GetUtcNow();
        var agents = await db.PrintAgents.AsNoTracking()
            .Where(a => a.RestaurantUnitId == unitId).OrderBy(a => a.Name).ToListAsync(ct);
        // An agent counts as online only if it is not revoked and was seen less than a minute ago.
        // For example, 50 s ago is online and 70 s ago is offline. The 15 s write throttle keeps
        // an active agent inside that window.
        return agents.Select(a => new PrintAgentResponse(a.Id, a.Name, a.CreatedAt, a.LastSeenAt,
            a.RevokedAt is null && a.LastSeenAt is { } seen && now - seen < OnlineWindow, a.RevokedAt)).ToList();
    }

    public Task RevokeAsync(Guid agentId, CancellationToken ct) =>
        unitOfWork.RunAsync<bool>(async token =>
        {
            var agent = await db.PrintAgents.FirstOrDefaultAsync(a => a.Id == agentId, token)
                ?? throw NotFoundException.Of("Agente de impressão", agentId);
            // The agent is looked up by id alone, so these checks stop a revocation from crossing
            // organization or unit boundaries.
            tenant.RequireSameOrganization(agent.OrganizationId);
            tenant.RequireSameUnit(agent.RestaurantUnitId);
            // The ??= keeps the first revocation time. Revoking an agent again still writes an
            // audit entry.
            agent.RevokedAt ??= time.GetUtcNow();
            audit.Record("UPDATE", "PrintAgent", entityId: agent.Id, after: new { revoked = true, agent.Name });
            return true;
        }, ct);

    private static string Normalize(string code) =>
        new string(code.ToUpperInvariant().Where(char.IsAsciiLetterOrDigit).ToArray())
            .Replace('O', '0').Replace('I', '1').Replace('L', '1');
}
