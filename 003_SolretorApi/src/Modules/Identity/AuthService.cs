using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using Solretor.Api.Hosting;
using Solretor.Api.Infrastructure;
using Solretor.Api.Shared;
using Solretor.Contracts;
using Solretor.ServiceDefaults;

namespace Solretor.Api.Modules.Identity;

/// <summary>
/// Local sign-in of the staff: checks login and password (<see cref="IPasswordHasher{TUser}"/>),
/// applies the lockout of Security:MaxFailedLogins / LockoutMinutes, records the device as a
/// <see cref="Terminal"/>, and issues a session in <c>staff_session</c> whose token is stored hashed.
/// Also sets passwords and ends sessions on behalf of the people administration.
/// </summary>
public sealed class AuthService(
    MesaDbContext db,
    TenantContext tenant,
    UnitOfWork unitOfWork,
    AuditWriter audit,
    IPasswordHasher<StaffCredential> hasher,
    IOptions<SolretorOptions> options,
    TimeProvider time)
{
    // One message for an unknown login and a wrong password, so the answer does not tell which.
    private const string InvalidCredentials = "Login ou senha incorretos.";

    private SecurityOptions Security => options.Value.Security;

    public async Task<IssuedSession> LoginAsync(LoginRequest request, string? remoteAddress, CancellationToken ct)
    {
        var login = request.Login.Trim().ToLower();
        var now = time.GetUtcNow();

        // A login is unique inside an organization only. A unit named in the request narrows the
        // search to its organization; otherwise every organization's credential with that login is
        // a candidate and the password decides.
        Guid? organizationId = null;
        if (request.RestaurantUnitId is { } unitId)
        {
            organizationId = await db.RestaurantUnits.AsNoTracking()
                .Where(u => u.Id == unitId && u.Active).Select(u => (Guid?)u.OrganizationId).FirstOrDefaultAsync(ct)
                ?? throw new UnauthorizedException(InvalidCredentials, "invalid_credentials");
        }

        var candidates = await db.StaffCredentials
            .Where(c => c.Login.ToLower() == login && (organizationId == null || c.OrganizationId == organizationId))
            .ToListAsync(ct);
        if (candidates.Count == 0)
            throw new UnauthorizedException(InvalidCredentials, "invalid_credentials");

        StaffCredential? credential = null;
        foreach (var candidate in candidates)
        {
            if (candidate.LockedUntil is { } until && until > now)
            {
                // A locked account is not even checked, so the lockout cannot be used to test
                // passwords; it only says so when it is the only account with that login.
                if (candidates.Count == 1)
                    throw new LockedException("login_locked",
                        $"Muitas tentativas erradas. Tente de novo em {Math.Max(1, (int)Math.Ceiling((until - now).TotalMinutes))} minuto(s).");
                continue;
            }

            var result = hasher.VerifyHashedPassword(candidate, candidate.PasswordHash, request.Password);
            if (result == PasswordVerificationResult.Failed) continue;
            if (result == PasswordVerificationResult.SuccessRehashNeeded)
                candidate.PasswordHash = hasher.HashPassword(candidate, request.Password);
            credential = candidate;
            break;
        }

        if (credential is null)
        {
            await RecordFailureAsync(candidates, now, ct);
            throw new UnauthorizedException(InvalidCredentials, "invalid_credentials");
        }

        var user = await db.AppUsers.FirstOrDefaultAsync(u => u.Id == credential.UserId, ct);
        var memberships = await db.Memberships.AsNoTracking()
            .Where(m => m.UserId == credential.UserId && m.OrganizationId == credential.OrganizationId)
            .InForce(now)
            .ToListAsync(ct);
        // The password was right, so the failure count restarts even when access is refused below.
        credential.FailedLoginCount = 0;
        credential.LockedUntil = null;
        if (user is null || !user.Active || memberships.Count == 0)
        {
            await db.SaveChangesAsync(ct);
            throw new AccessDeniedException("Seu usuário não tem acesso ativo neste servidor.");
        }
        if (request.RestaurantUnitId is { } requestedUnit
            && !memberships.Any(m => m.Covers(credential.OrganizationId, requestedUnit)))
        {
            await db.SaveChangesAsync(ct);
            throw new AccessDeniedException("Seu usuário não tem acesso a esta unidade.");
        }

        var terminalId = await TouchTerminalAsync(request, credential.OrganizationId, now, ct);

        var token = MesaAuthentication.NewToken();
        var expiresAt = now.AddHours(Math.Min(Security.SessionIdleHours, Security.SessionAbsoluteHours));
        var session = new StaffSession
        {
            Id = Guid.CreateVersion7(),
            UserId = user.Id,
            OrganizationId = credential.OrganizationId,
            TerminalId = terminalId,
            TokenHash = MesaAuthentication.HashToken(token),
            ClientKind = request.ClientKind.Trim().ToUpperInvariant(),
            ClientLabel = string.IsNullOrWhiteSpace(request.ClientLabel) ? null : request.ClientLabel.Trim(),
            RemoteAddress = remoteAddress,
            CreatedAt = now,
            ExpiresAt = expiresAt
        };
        db.StaffSessions.Add(session);
        credential.LastLoginAt = now;

        audit.RecordAs(credential.OrganizationId, request.RestaurantUnitId, user.Id, user.Subject, AuditActions.Login,
            nameof(StaffSession), session.Id, null, null,
            new { credential.Login, session.ClientKind, session.ClientLabel, TerminalId = terminalId, RemoteAddress = remoteAddress });
        await db.SaveChangesAsync(ct);

        return new IssuedSession(new LoginResponse(token, session.Id, expiresAt, user.Id, user.DisplayName), token);
    }

    /// <summary>Ends one session (the caller's own). Ending it twice changes nothing.</summary>
    public async Task LogoutAsync(Guid sessionId, CancellationToken ct)
    {
        var session = await db.StaffSessions.FirstOrDefaultAsync(s => s.Id == sessionId, ct);
        if (session is null || session.RevokedAt is not null) return;

        session.RevokedAt = time.GetUtcNow();
        session.RevokedReason = "logout";
        audit.Record(AuditActions.Logout, nameof(StaffSession), session.Id, null, null, null);
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Sets or resets the login and password of a person of the organization. The person's other
    /// sessions end, since whoever knew the old password may still hold one; the caller's own stays.
    /// </summary>
    public Task SetCredentialAsync(Guid organizationId, Guid userId, SetCredentialRequest request, CancellationToken ct)
        => unitOfWork.RunAsync<bool>(async token =>
        {
            var memberships = await db.Memberships.AsNoTracking()
                .Where(m => m.UserId == userId && m.OrganizationId == organizationId)
                .ToListAsync(token);
            if (memberships.Count == 0) throw NotFoundException.Of("Pessoa", userId);

            // Only an owner changes the password of an owner; otherwise a manager could take over
            // the owner's account.
            if (memberships.Any(m => m.RoleCode == "OWNER" && m.Active) && !tenant.Roles.Contains("OWNER"))
                throw new ForbiddenOperationException("owner_protected", "Só um proprietário altera a senha de outro proprietário.");

            var login = request.Login.Trim();
            if (await db.StaffCredentials.AnyAsync(c => c.OrganizationId == organizationId && c.UserId != userId
                                                        && c.Login.ToLower() == login.ToLower(), token))
                throw new ConflictException("login_taken", "Este login já está em uso nesta organização.");

            var now = time.GetUtcNow();
            var credential = await db.StaffCredentials.FirstOrDefaultAsync(c => c.UserId == userId, token);
            // The credential is keyed by the person, so one from another organization is refused
            // rather than moved here.
            if (credential is not null && credential.OrganizationId != organizationId)
                throw new ConflictException("credential_elsewhere", "Esta pessoa já tem login em outra organização.");

            var before = credential is null ? null : new { credential.Login };
            if (credential is null)
            {
                credential = new StaffCredential { UserId = userId, OrganizationId = organizationId };
                db.StaffCredentials.Add(credential);
            }
            credential.Login = login;
            credential.PasswordChangedAt = now;
            credential.FailedLoginCount = 0;
            credential.LockedUntil = null;
            credential.PasswordHash = hasher.HashPassword(credential, request.Password);

            var ended = await RevokeAsync(organizationId, userId, "senha redefinida", tenant.SessionId, now, token);
            audit.Record(AuditActions.CredentialChange, nameof(StaffCredential), userId,
                before is null ? "credencial criada" : "senha redefinida", before, new { login, SessionsEnded = ended });
            await db.SaveChangesAsync(token);
            return true;
        }, ct);

    /// <summary>Ends every live session of a person in the organization; returns how many ended.</summary>
    public Task<int> RevokeSessionsAsync(Guid organizationId, Guid userId, CancellationToken ct)
        => unitOfWork.RunAsync<int>(async token =>
        {
            if (!await db.Memberships.AnyAsync(m => m.UserId == userId && m.OrganizationId == organizationId, token))
                throw NotFoundException.Of("Pessoa", userId);

            var revoked = await RevokeAsync(organizationId, userId, "sessões revogadas", null, time.GetUtcNow(), token);
            if (revoked > 0)
                audit.Record(AuditActions.Logout, "Person", userId, "sessões revogadas", null, new { Revoked = revoked });
            await db.SaveChangesAsync(token);
            return revoked;
        }, ct);

    /// <summary>Marks the live sessions revoked (not saved); already expired ones are left as they are.</summary>
    private async Task<int> RevokeAsync(Guid organizationId, Guid userId, string reason, Guid? keep, DateTimeOffset now, CancellationToken ct)
    {
        var sessions = await db.StaffSessions
            .Where(s => s.UserId == userId && s.OrganizationId == organizationId
                        && s.RevokedAt == null && s.ExpiresAt > now && s.Id != keep)
            .ToListAsync(ct);
        foreach (var session in sessions)
        {
            session.RevokedAt = now;
            session.RevokedReason = reason;
        }
        return sessions.Count;
    }

    /// <summary>
    /// A wrong password counts against every candidate account that was checked; reaching
    /// Security:MaxFailedLogins locks it for Security:LockoutMinutes and starts the count again.
    /// Saved at once, since the login fails right after.
    /// </summary>
    private async Task RecordFailureAsync(IReadOnlyList<StaffCredential> candidates, DateTimeOffset now, CancellationToken ct)
    {
        foreach (var candidate in candidates.Where(c => c.LockedUntil is null || c.LockedUntil <= now))
        {
            candidate.FailedLoginCount++;
            var locked = candidate.FailedLoginCount >= Math.Max(1, Security.MaxFailedLogins);
            if (locked)
            {
                candidate.LockedUntil = now.AddMinutes(Security.LockoutMinutes);
                candidate.FailedLoginCount = 0;
            }

            var subject = await db.AppUsers.Where(u => u.Id == candidate.UserId).Select(u => u.Subject).FirstOrDefaultAsync(ct) ?? "";
            audit.RecordAs(candidate.OrganizationId, null, candidate.UserId, subject, AuditActions.LoginFailed,
                nameof(StaffCredential), candidate.UserId, locked ? "bloqueado por tentativas" : "senha incorreta", null, null);
        }
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Creates or refreshes the device row of the client id. A device moves to the organization it
    /// signs in to now; a revoked one cannot sign in. Without a client id there is no terminal.
    /// </summary>
    private async Task<Guid?> TouchTerminalAsync(LoginRequest request, Guid organizationId, DateTimeOffset now, CancellationToken ct)
    {
        if (request.ClientId == Guid.Empty) return null;

        var terminal = await db.Terminals.FirstOrDefaultAsync(t => t.Id == request.ClientId, ct);
        if (terminal is null)
        {
            terminal = new Terminal { Id = request.ClientId, CreatedAt = now };
            db.Terminals.Add(terminal);
        }
        else if (terminal.RevokedAt is not null)
        {
            throw new AccessDeniedException("Este aparelho foi desativado neste servidor.");
        }

        terminal.OrganizationId = organizationId;
        terminal.ClientKind = request.ClientKind.Trim().ToUpperInvariant();
        terminal.Label = string.IsNullOrWhiteSpace(request.ClientLabel) ? terminal.Label : request.ClientLabel.Trim();
        terminal.LastSeenAt = now;
        return terminal.Id;
    }
}
