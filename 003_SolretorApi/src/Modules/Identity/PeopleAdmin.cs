/*
 * Manages the organization's people as seen from the unit the caller is working in: listing them,
 * creating a person with a staff login, editing name and phone, and granting or revoking access to
 * that unit. Each write runs its body inside unitOfWork.RunAsync, records an audit entry before
 * SaveChangesAsync, and rebuilds its response through PeopleAsync. PeopleAsync turns memberships
 * into one role and an access kind of FIXED, TODAY or NONE. Update, grant and revoke first pass
 * RequireCanAdministerAsync, which refuses organization-wide members and, for callers without
 * OWNER, people outside the working unit.
 */
using Solretor.Api.Infrastructure;
using Solretor.Api.Modules.Tenancy;
using Solretor.Api.Shared;
using Solretor.Contracts;
using Solretor.ServiceDefaults;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;

namespace Solretor.Api.Modules.Identity;

/// <summary>Cadastro de pessoas e papéis.</summary>
public sealed class PeopleAdmin(
    MesaDbContext db,
    TenantContext tenant,
    UnitOfWork unitOfWork,
    AuditWriter audit,
    IPasswordHasher<StaffCredential> hasher,
    TimeProvider time)
{
    /// <summary>
    /// OWNER is deliberately absent, so UnitRole rejects it with its own message instead of the
    /// generic unknown-role one.
    /// </summary>
    private static readonly string[] UnitRoles = ["WAITER", "WAITER_CASHIER", "CASHIER", "KITCHEN", "MANAGER"];

    /// <summary>
    /// Lets an owner administer people whose memberships are all in other units; other callers are
    /// limited to the working unit.
    /// </summary>
    private bool CallerIsOwner => tenant.Roles.Contains("OWNER");

    /// <summary>Membros da unidade em trabalho e os de toda a organização (com e sem login de equipe).</summary>
    public async Task<IReadOnlyList<PersonResponse>> ListAsync(CancellationToken ct)
    {
        var people = await PeopleAsync(null, ct);
        // False sorts before true, so people with NONE access come after everyone else; within
        // each group names compare by current culture ignoring case.
        return people.OrderBy(p => p.Access == "NONE").ThenBy(p => p.DisplayName, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>Cadastra uma pessoa nova com seu login de equipe e o acesso da unidade atual.</summary>
    public Task<PersonResponse> CreateAsync(PersonRequest request, CancellationToken ct) =>
        unitOfWork.RunAsync(async token =>
    {
        // Role and access are validated before any query, so a bad code fails without touching the
        // database; NONE is allowed here and yields an inactive membership.
        var role = UnitRole(request.RoleCode);
        var kind = AccessKind(request.Access, allowNone: true);
        var organizationId = tenant.OrganizationId;
        var login = request.Login.Trim();

        // Comparison lowercases both sides, so logins are unique per organization regardless of
        // case: a new 'Ana' collides with an existing 'ana'.
        var loginTaken = await db.StaffCredentials.AnyAsync(
            c => c.OrganizationId == organizationId && c.Login.ToLower() == login.ToLower(), token);
        if (loginTaken)
        {
            throw new ConflictException("login_taken", "Este login já está em uso nesta organização.");
        }

        var now = time.GetUtcNow();
        var slug = await db.Organizations.Where(o => o.Id == organizationId).Select(o => o.Slug).SingleAsync(token);
        // The subject joins login and organization slug; for example, login maria in slug centro
        // gives local:maria@centro.
        var subject = $"local:{login}@{slug}";
        var person = new AppUser
        {
            Id = Guid.CreateVersion7(),
            Subject = subject,
            DisplayName = request.DisplayName.Trim(),
            Phone = Phone(request.Phone),
            CreatedAt = now,
            UpdatedAt = now
        };
        db.AppUsers.Add(person);

        var credential = new StaffCredential
        {
            UserId = person.Id,
            OrganizationId = organizationId,
            Login = login,
            PasswordChangedAt = now
        };
        // The hash is computed after the credential is built, so the hasher receives the
        // credential it belongs to.
        credential.PasswordHash = hasher.HashPassword(credential, request.Password);
        db.StaffCredentials.Add(credential);

        var membership = new Membership
        {
            Id = Guid.CreateVersion7(),
            UserId = person.Id,
            OrganizationId = organizationId,
            RestaurantUnitId = tenant.UnitId,
            RoleCode = role,
            Active = kind != "NONE",
            ExpiresAt = kind == "TODAY" ? await DayEndAsync(now, token) : null,
            CreatedAt = now
        };
        db.Memberships.Add(membership);

        // The audit entry has no before state and logs login, role and access, never the password.
        audit.Record("CREATE", "Person", person.Id, "pessoa cadastrada", null,
            new { person.DisplayName, Login = login, Role = role, Access = kind, membership.ExpiresAt });
        await db.SaveChangesAsync(token);
        // The new membership is in the working unit, so PeopleAsync returns exactly this person
        // and Single holds.
        return (await PeopleAsync(person.Id, token)).Single();
    }, ct);

    /// <summary>Edita nome e celular — atuando sobre membros da unidade em trabalho.</summary>
    public Task<PersonResponse> UpdateAsync(Guid userId, PersonUpdateRequest request, CancellationToken ct) =>
        unitOfWork.RunAsync(async token =>
    {
        // Runs before loading, so unknown or organization-wide people fail before any change.
        await RequireCanAdministerAsync(userId, token);
        var person = await db.AppUsers.SingleAsync(u => u.Id == userId, token);
        // Both audit snapshots pass the phone through Sensitive.Mask instead of storing the raw
        // value.
        var before = new { person.DisplayName, Phone = Sensitive.Mask(person.Phone) };
        person.DisplayName = request.DisplayName.Trim();
        person.Phone = Phone(request.Phone);
        person.UpdatedAt = time.GetUtcNow();
        audit.Record("UPDATE", "Person", person.Id, null, before,
            new { person.DisplayName, Phone = Sensitive.Mask(person.Phone) });
        await db.SaveChangesAsync(token);
        // An owner may edit someone with no membership in this unit, whom PeopleAsync would not
        // return; PersonAsync covers that case.
        return await PersonAsync(person.Id, token);
    }, ct);

    /// <summary>Concede acesso à unidade em trabalho: substitui a pertença ativa da unidade.</summary>
    public Task<PersonResponse> GrantAsync(Guid userId, AccessRequest request, CancellationToken ct) =>
        unitOfWork.RunAsync(async token =>
    {
        var role = UnitRole(request.RoleCode);
        // NONE is rejected here; removing access goes through RevokeAsync.
        var kind = AccessKind(request.Access, allowNone: false);
        await RequireCanAdministerAsync(userId, token);

        var organizationId = tenant.OrganizationId;
        var unitId = tenant.UnitId;
        var now = time.GetUtcNow();
        var expiresAt = kind == "TODAY" ? await DayEndAsync(now, token) : (DateTimeOffset?)null;

        var memberships = await db.Memberships
            .Where(m => m.UserId == userId && m.OrganizationId == organizationId && m.RestaurantUnitId == unitId)
            .ToListAsync(token);
        // Other active roles in this unit are switched off, so after a grant the person holds one
        // active role here; a WAITER granted CASHIER loses the WAITER membership's Active flag.
        foreach (var displaced in memberships.Where(m => m.RoleCode != role && m.Active))
        {
            displaced.Active = false;
        }

        // A membership with the same role is reused, active or not, instead of adding a duplicate
        // row.
        var membership = memberships.FirstOrDefault(m => m.RoleCode == role);
        if (membership is null)
        {
            membership = new Membership
            {
                Id = Guid.CreateVersion7(),
                UserId = userId,
                OrganizationId = organizationId,
                RestaurantUnitId = unitId,
                RoleCode = role,
                CreatedAt = now
            };
            db.Memberships.Add(membership);
        }

        membership.Active = true;
        // Assigning null on a FIXED grant also clears an earlier TODAY expiry.
        membership.ExpiresAt = expiresAt;
        audit.Record("PERMISSION_CHANGE", "Membership", membership.Id, kind == "TODAY" ? "grant access for today" : "grant access",
            null, new { UserId = userId, Role = role, UnitId = unitId, Access = kind, ExpiresAt = expiresAt });
        await db.SaveChangesAsync(token);
        return (await PeopleAsync(userId, token)).Single();
    }, ct);

    /// <summary>Remove o acesso à unidade em trabalho e encerra os dispositivos dela.</summary>
    public Task<PersonResponse> RevokeAsync(Guid userId, CancellationToken ct) =>
        unitOfWork.RunAsync(async token =>
    {
        await RequireCanAdministerAsync(userId, token);
        var organizationId = tenant.OrganizationId;
        var unitId = tenant.UnitId;
        var now = time.GetUtcNow();

        // Only active memberships of the working unit are switched off, each with its own audit
        // entry.
        var memberships = await db.Memberships
            .Where(m => m.UserId == userId && m.OrganizationId == organizationId && m.RestaurantUnitId == unitId && m.Active)
            .ToListAsync(token);
        foreach (var membership in memberships)
        {
            membership.Active = false;
            audit.Record("PERMISSION_CHANGE", "Membership", membership.Id, "revoke access", new { Role = membership.RoleCode, membership.ExpiresAt }, null);
        }

        // Sessions are ended only when no membership in force remains in another unit of the
        // organization.
        var retainsAccess = await MembershipQueries.InForce(db.Memberships, now)
            .AnyAsync(m => m.UserId == userId && m.OrganizationId == organizationId && m.RestaurantUnitId != unitId, token);
        if (!retainsAccess)
        {
            // The query filters by user and organization only, so every unrevoked session of the
            // person in the organization is ended.
            var sessions = await db.StaffSessions
                .Where(s => s.UserId == userId && s.OrganizationId == organizationId && s.RevokedAt == null)
                .ToListAsync(token);
            foreach (var session in sessions)
            {
                session.RevokedAt = now;
                session.RevokedReason = "acesso removido";
            }
        }

        await db.SaveChangesAsync(token);
        // Inactive memberships still appear in PeopleAsync as NONE; PersonAsync also covers an
        // owner revoking someone with no membership in this unit.
        return await PersonAsync(userId, token);
    }, ct);

    /// <summary>
    /// The person as the listing shows them; one the owner changed whose memberships are all in
    /// other units has no access to this unit.
    /// </summary>
    private async Task<PersonResponse> PersonAsync(Guid userId, CancellationToken ct)
    {
        // Non-empty only when the person has a membership in this unit or an organization-wide
        // one.
        var shown = await PeopleAsync(userId, ct);
        if (shown.Count > 0)
        {
            return shown.Single();
        }

        var organizationId = tenant.OrganizationId;
        var person = await db.AppUsers.AsNoTracking().SingleAsync(u => u.Id == userId, ct);
        var credential = await db.StaffCredentials.AsNoTracking()
            .SingleOrDefaultAsync(c => c.OrganizationId == organizationId && c.UserId == userId, ct);
        // The role shown comes from the newest membership in any unit; both callers pass
        // RequireCanAdministerAsync first, which guarantees at least one, so FirstAsync finds a
        // row.
        var latest = await db.Memberships.AsNoTracking()
            .Where(m => m.UserId == userId && m.OrganizationId == organizationId)
            .OrderByDescending(m => m.CreatedAt).FirstAsync(ct);
        // Reported as NONE with no expiry and not organization-wide, since nothing here applies to
        // the working unit.
        return new PersonResponse(person.Id, person.DisplayName, credential?.Login, person.Phone, latest.RoleCode,
            "NONE", null, credential?.LastLoginAt, false);
    }

    private async Task<IReadOnlyList<PersonResponse>> PeopleAsync(Guid? onlyUserId, CancellationToken ct)
    {
        var organizationId = tenant.OrganizationId;
        var unitId = tenant.UnitId;
        var now = time.GetUtcNow();

        // One query loads memberships of the working unit plus organization-wide ones (null unit),
        // narrowed to one user when onlyUserId is given.
        var memberships = await db.Memberships.AsNoTracking()
            .Where(m => m.OrganizationId == organizationId && (m.RestaurantUnitId == unitId || m.RestaurantUnitId == null))
            .Where(m => onlyUserId == null || m.UserId == onlyUserId)
            .ToListAsync(ct);
        var userIds = memberships.Select(m => m.UserId).Distinct().ToList();
        var users = await db.AppUsers.AsNoTracking().Where(u => userIds.Contains(u.Id)).ToDictionaryAsync(u => u.Id, ct);
        var credentials = await db.StaffCredentials.AsNoTracking()
            .Where(c => c.OrganizationId == organizationId && userIds.Contains(c.UserId))
            .ToDictionaryAsync(c => c.UserId, ct);

        // Groups whose user row is missing are dropped rather than failing the whole list.
        return memberships.GroupBy(m => m.UserId)
            .Where(g => users.ContainsKey(g.Key))
            .Select(g =>
            {
                var person = users[g.Key];
                var inForce = g.Where(m => m.InForceAt(now)).ToList();
                // Prefers in-force memberships, unit ones before organization-wide, newest first;
                // with none in force it falls back to the same order over all of the person's
                // memberships.
                var membership = inForce.OrderBy(m => m.RestaurantUnitId is null).ThenByDescending(m => m.CreatedAt).FirstOrDefault()
                                 ?? g.OrderBy(m => m.RestaurantUnitId is null).ThenByDescending(m => m.CreatedAt).First();
                // NONE for an inactive person or no membership in force, FIXED when any in-force
                // membership lacks an expiry, else TODAY; one membership expiring tonight and none
                // without expiry gives TODAY.
                var access = !person.Active || inForce.Count == 0 ? "NONE" : inForce.Any(m => m.ExpiresAt is null) ? "FIXED" : "TODAY";
                // With several TODAY memberships the latest expiry is shown.
                var expiresAt = access == "TODAY" ? inForce.Max(m => m.ExpiresAt) : null;
                var credential = credentials.GetValueOrDefault(person.Id);
                return new PersonResponse(person.Id, person.DisplayName, credential?.Login, person.Phone, membership.RoleCode,
                    access, expiresAt, credential?.LastLoginAt, g.Any(m => m.RestaurantUnitId is null));
            })
            .ToList();
    }

    private async Task RequireCanAdministerAsync(Guid userId, CancellationToken ct)
    {
        var organizationId = tenant.OrganizationId;
        var memberships = await db.Memberships.AsNoTracking()
            .Where(m => m.UserId == userId && m.OrganizationId == organizationId)
            .ToListAsync(ct);
        // No membership anywhere in the organization is treated as not found.
        if (memberships.Count == 0)
        {
            throw NotFoundException.Of("Pessoa", userId);
        }

        // Any organization-wide membership blocks changes here, even for an owner.
        if (memberships.Any(m => m.RestaurantUnitId is null))
        {
            throw new ForbiddenOperationException("organization_wide", "Esta pessoa tem acesso em toda a organização; o proprietário altera esse acesso.");
        }

        // Non-owners need a membership in the working unit itself; UnitIdOrNull is used for this
        // comparison.
        if (!CallerIsOwner && !memberships.Any(m => m.RestaurantUnitId == tenant.UnitIdOrNull))
        {
            throw new ForbiddenOperationException("unit_scope", "Você só altera pessoas da unidade em que está trabalhando.");
        }
    }

    private async Task<DateTimeOffset> DayEndAsync(DateTimeOffset now, CancellationToken ct)
    {
        var unitId = tenant.UnitId;
        // The day's end depends on the working unit's zone, passed from unit.Zone() to
        // AccessDay.EndOf.
        var unit = await db.RestaurantUnits.AsNoTracking().SingleAsync(u => u.Id == unitId, ct);
        return AccessDay.EndOf(now, unit.Zone());
    }

    private string UnitRole(string roleCode)
    {
        // Trimmed and upper-cased, so ' waiter ' is accepted as WAITER.
        var role = roleCode.Trim().ToUpperInvariant();
        if (!UnitRoles.Contains(role))
        {
            throw new BusinessRuleException("unknown_role", role == "OWNER"
                ? "O papel de proprietário vale para toda a organização e é concedido pelo proprietário."
                : "Papel desconhecido: " + role);
        }

        return role;
    }

    private static string AccessKind(string access, bool allowNone)
    {
        var kind = access.Trim().ToUpperInvariant();
        // FIXED and TODAY always pass; NONE passes only with allowNone, so NONE with allowNone
        // false fails the second test and is rejected.
        if (kind is not ("FIXED" or "TODAY") && (!allowNone || kind != "NONE"))
        {
            throw new RequestValidationException([new FieldViolation("access", allowNone ? "Use FIXED, TODAY ou NONE." : "Use FIXED ou TODAY.")]);
        }

        return kind;
    }

    /// <summary>
    /// Blank or whitespace-only phones are stored as null; others are trimmed.
    /// </summary>
    private static string? Phone(string phone) => string.IsNullOrWhiteSpace(phone) ? null : phone.Trim();
}
