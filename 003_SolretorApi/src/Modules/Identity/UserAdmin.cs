/*
 * Lists, grants and revokes a user's role memberships within the caller's organization, taken from
 * tenant.OrganizationId. Grant and revoke each run their body through unitOfWork.RunAsync, check
 * the caller's roles and operated unit from TenantContext, and record an audit entry. GrantAsync
 * checks the role and unit, applies the caller rules, obtains the user through ResolveUserAsync
 * (which may add a new user and login credential), then reactivates or inserts the membership and
 * saves. RevokeAsync deactivates a membership, takes an advisory lock when removing an owner so
 * another active owner stays, and closes the user's open sessions once no other in-force
 * membership remains.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Solretor.Api.Infrastructure;
using Solretor.Api.Modules.Tenancy;
using Solretor.Api.Shared;
using Solretor.Contracts;
using Solretor.ServiceDefaults;

namespace Solretor.Api.Modules.Identity;

/// <summary>
/// Application service for managing organization users and their roles.
///
/// Permission model:
/// <list type="number">
///   <item>Org-wide membership (<c>RestaurantUnitId = null</c>) means org-wide authority.</item>
///   <item>Unit-scoped membership only covers that unit's data.</item>
///   <item><c>OWNER</c> grants are restricted to callers who already hold the OWNER role.</item>
///   <item>Non-owners may only grant/revoke for the unit they are currently operating.</item>
///   <item>Revoking an active OWNER requires a serialized future-active-owner check to prevent zero-owner orgs.</item>
/// </list>
/// </summary>
public sealed class UserAdmin(
    MesaDbContext db,
    TenantContext tenant,
    UnitOfWork unitOfWork,
    AuditWriter audit,
    IPasswordHasher<StaffCredential> hasher,
    TimeProvider time)
{
    /// <summary>True if the current caller holds the OWNER role.</summary>
    private bool CallerIsOwner => tenant.Roles.Contains("OWNER");

    /// <summary>
    /// Returns every membership of the organization, inactive ones included. A correlated subquery
    /// adds one credential login per user, or null when the user has no local credential.
    /// </summary>
    public async Task<IReadOnlyList<MembershipResponse>> ListAsync(CancellationToken ct)
    {
        var organizationId = tenant.OrganizationId;
        var memberships = await db.Memberships
            .AsNoTracking()
            .Where(m => m.OrganizationId == organizationId)
            .Select(m => new MembershipResponse(m.Id, m.UserId, m.User.Subject, m.User.DisplayName, m.User.Email,
                m.RoleCode, m.RestaurantUnitId, m.Active,
                db.StaffCredentials.Where(c => c.UserId == m.UserId).Select(c => c.Login).FirstOrDefault()))
            .ToListAsync(ct);
        // Sorting runs in memory on the materialized list, so one user's several roles end up next
        // to each other ordered by role code.
        return memberships
            .OrderBy(r => r.DisplayName)
            .ThenBy(r => r.RoleCode)
            .ToList();
    }

    public Task<MembershipResponse> GrantAsync(GrantRequest request, CancellationToken ct)
        => unitOfWork.RunAsync<MembershipResponse>(async token =>
        {
            var organizationId = tenant.OrganizationId;
            // Normalizing first means " owner " becomes "OWNER", so the catalog lookup, the stored
            // RoleCode and the literal "OWNER" checks below all compare the same form.
            var role = request.RoleCode.Trim().ToUpperInvariant();

            // the closed role catalog, checked up front with a clear message rather than as a raw FK violation
            var roleExists = await db.Database
                .SqlQuery<string>($"select code as \"Value\" from app_role where code = {role}")
                .AnyAsync(token);
            if (!roleExists)
            {
                throw new BusinessRuleException("unknown_role", "Papel desconhecido: " + role);
            }

            // the unit must exist and belong to the caller's organization
            if (request.RestaurantUnitId is { } requested
                && !await db.RestaurantUnits.AnyAsync(u => u.Id == requested && u.OrganizationId == organizationId, token))
            {
                // A unit belonging to another organization gets the same not-found answer as a
                // unit that does not exist.
                throw NotFoundException.Of("Unidade", requested);
            }

            // permission rules — prevent privilege escalation via UserAdmin:
            //   1. owner caller is required to grant OWNER
            //   2. non-owner caller may only grant within its currently operated unit
            if (!CallerIsOwner)
            {
                if (role == "OWNER")
                {
                    throw new ForbiddenOperationException("owner_protected", "Só um proprietário concede o papel de proprietário.");
                }
                // Org-wide grants (null unit) are refused to non-owners. A caller operating unit U
                // may grant only for U; a request for V or for null fails. A non-owner with no
                // operated unit cannot grant at all, because U != null is true.
                if (request.RestaurantUnitId is null || request.RestaurantUnitId != tenant.UnitIdOrNull)
                {
                    throw new ForbiddenOperationException("unit_scope", "Você só concede acesso à unidade em que está trabalhando.");
                }
            }

            // One timestamp is shared by the new user, credential and membership so their creation
            // times match.
            var now = time.GetUtcNow();

            // A new user and credential are only added to the context here. They are written by
            // the SaveChangesAsync below, which a conflict thrown in between never reaches.
            var user = await ResolveUserAsync(request, organizationId, now, token);

            // unit scope is part of membership identity; inactive rows keep the key occupied
            var membership = await db.Memberships.FirstOrDefaultAsync(m => m.UserId == user.Id
                && m.OrganizationId == organizationId
                && m.RestaurantUnitId == request.RestaurantUnitId
                && m.RoleCode == role, token);
            // Granting again after a revoke flips the old row back to active, so the membership
            // keeps its original Id and CreatedAt.
            if (membership is { Active: true })
            {
                throw new ConflictException("already_member", user.DisplayName + " já tem o papel " + role + " neste escopo.");
            }
            if (membership is null)
            {
                membership = new Membership
                {
                    Id = Guid.CreateVersion7(),
                    UserId = user.Id,
                    OrganizationId = organizationId,
                    RestaurantUnitId = request.RestaurantUnitId,
                    RoleCode = role,
                    CreatedAt = now
                };
                db.Memberships.Add(membership);
            }
            else
            {
                membership.Active = true;
            }

            // The audit entry has no before-state because a grant adds access and replaces
            // nothing. It is recorded before saving so both are persisted by the same save.
            audit.Record("PERMISSION_CHANGE", nameof(Membership), membership.Id, "grant role",
                null, new { subject = user.Subject, role, unit = request.RestaurantUnitId });
            await db.SaveChangesAsync(token);
            // Read after saving so the response can include a login created in this same grant. It
            // stays null for users identified only by an external subject.
            var loginRow = await db.StaffCredentials.Where(c => c.UserId == user.Id).Select(c => c.Login).FirstOrDefaultAsync(token);
            return new MembershipResponse(membership.Id, user.Id, user.Subject, user.DisplayName, user.Email,
                role, request.RestaurantUnitId, user.Active, loginRow);
        }, ct);

    /// <summary>
    /// Two paths. A non-blank Login always creates a new user with a hashed local credential.
    /// Otherwise Subject is required, and an existing user with that exact subject is reused or a
    /// new one is added.
    /// </summary>
    private async Task<AppUser> ResolveUserAsync(GrantRequest request, Guid organizationId, DateTimeOffset now, CancellationToken ct)
    {
        if (!string.IsNullOrWhiteSpace(request.Login))
        {
            if (string.IsNullOrEmpty(request.Password))
            {
                throw new RequestValidationException(new[]
                {
                    new FieldViolation("password", "Informe a senha inicial.")
                });
            }
            var login = request.Login.Trim();
            // Logins are unique per organization regardless of case, so "Ana" conflicts with an
            // existing "ana". The same login may exist in another organization.
            if (await db.StaffCredentials.AnyAsync(c => c.OrganizationId == organizationId && c.Login.ToLower() == login.ToLower(), ct))
            {
                throw new ConflictException("login_taken", "Este login já está em uso nesta organização.");
            }
            var orgSlug = await db.Organizations.Where(o => o.Id == organizationId).Select(o => o.Slug).SingleAsync(ct);
            var user = new AppUser
            {
                Id = Guid.CreateVersion7(),
                Subject = string.IsNullOrWhiteSpace(request.Subject) ? "local:" + login + "@" + orgSlug : request.Subject.Trim(),
                DisplayName = request.DisplayName.Trim(),
                Email = string.IsNullOrWhiteSpace(request.Email) ? null : request.Email.Trim(),
                CreatedAt = now,
                UpdatedAt = now
            };
            db.AppUsers.Add(user);
            var credential = new StaffCredential
            {
                UserId = user.Id,
                OrganizationId = organizationId,
                Login = login,
                PasswordChangedAt = now
            };
            // The hash is computed once the credential object is filled in because the hasher
            // receives that instance. Only the hash is stored.
            credential.PasswordHash = hasher.HashPassword(credential, request.Password);
            db.StaffCredentials.Add(credential);
            // The audit payload carries the login only, never the password.
            audit.Record("CREDENTIAL_CHANGE", nameof(StaffCredential), user.Id, "credencial criada", null, new { login });
            return user;
        }
        if (string.IsNullOrWhiteSpace(request.Subject))
        {
            throw new RequestValidationException(new[]
            {
                new FieldViolation("login", "Informe o login (e a senha inicial) ou o subject do provedor de identidade.")
            });
        }
        var subject = request.Subject.Trim();
        // Local subjects must end with this organization's slug: "local:ana@bistro" passes in
        // organization bistro but is reported as not found anywhere else. External subjects skip
        // this check.
        if (subject.StartsWith("local:", StringComparison.Ordinal))
        {
            var ownSlug = await db.Organizations.Where(o => o.Id == organizationId).Select(o => o.Slug).SingleAsync(ct);
            if (!subject.EndsWith("@" + ownSlug, StringComparison.Ordinal))
            {
                throw new NotFoundException("Usuário não encontrado nesta organização.");
            }
        }
        // An existing user is returned unchanged; DisplayName and Email from the request are
        // ignored for it.
        var existing = await db.AppUsers.FirstOrDefaultAsync(u => u.Subject == subject, ct);
        if (existing is not null)
        {
            return existing;
        }
        var created = new AppUser
        {
            Id = Guid.CreateVersion7(),
            Subject = subject,
            DisplayName = request.DisplayName.Trim(),
            Email = string.IsNullOrWhiteSpace(request.Email) ? null : request.Email.Trim(),
            CreatedAt = now,
            UpdatedAt = now
        };
        db.AppUsers.Add(created);
        return created;
    }

    /// <summary>
    /// The membership is loaded by Id alone and then checked against the caller's organization, so
    /// an Id from another organization fails in RequireSameOrganization.
    /// </summary>
    public Task RevokeAsync(Guid membershipId, CancellationToken ct)
        => unitOfWork.RunAsync<bool>(async token =>
        {
            var organizationId = tenant.OrganizationId;
            var membership = await db.Memberships.FirstOrDefaultAsync(m => m.Id == membershipId, token)
                ?? throw NotFoundException.Of("Vínculo", membershipId);

            tenant.RequireSameOrganization(membership.OrganizationId);

            // non-owner may not touch an owner and may only revoke within its operated unit
            if (!CallerIsOwner)
            {
                // Same rules as granting: non-owners cannot touch owner memberships or any
                // membership outside the unit they operate.
                if (membership.RoleCode == "OWNER")
                {
                    throw new ForbiddenOperationException("owner_protected", "Só um proprietário altera o acesso de outro proprietário.");
                }
                if (membership.RestaurantUnitId is null || membership.RestaurantUnitId != tenant.UnitIdOrNull)
                {
                    throw new ForbiddenOperationException("unit_scope", "Você só altera acessos da unidade em que está trabalhando.");
                }
            }

            // Revoking an already inactive membership changes nothing and still completes without
            // error.
            if (membership.Active)
            {
                // Only OWNER scope needs global locking. Validate before mutating.
                if (membership.RoleCode == "OWNER")
                {
                    // The transaction-scoped advisory lock is keyed on a hash of "owners:" plus
                    // the organization id, so owner revocations in one organization run one at a
                    // time. Without it, two owners revoking each other at once could each see the
                    // other as remaining, leaving the organization with no owner.
                    await db.Database.ExecuteSqlAsync(
                        $"select pg_advisory_xact_lock(hashtextextended({"owners:" + organizationId}, 0))",
                        token);
                }

                // Despite its name this is a bool: true when some other active owner exists, and
                // always true for non-owner roles. With owners A and B, revoking A finds B and
                // goes ahead; revoking B afterwards finds none and fails.
                var ownerCount = membership.RoleCode == "OWNER"
                    ? await db.Memberships.AnyAsync(m =>
                        m.OrganizationId == organizationId &&
                        m.Active &&
                        m.RoleCode == "OWNER" &&
                        m.Id != membership.Id, token)
                    : true;

                if (!ownerCount)
                {
                    throw new BusinessRuleException("last_owner", "A organização precisa de ao menos um proprietário ativo.");
                }

                membership.Active = false;

                audit.Record("PERMISSION_CHANGE", nameof(Membership), membership.Id, "revoke role",
                    new { role = membership.RoleCode }, null);

                // The deactivation above is not saved yet, so the database still sees this row as
                // active. The Id filter keeps it from counting as another scope.
                var hasOtherScope = await MembershipQueries.InForce(db.Memberships, time.GetUtcNow()).AnyAsync(m =>
                    m.UserId == membership.UserId &&
                    m.OrganizationId == organizationId &&
                    m.Id != membership.Id,
                    token);
                if (!hasOtherScope)
                {
                    var now = time.GetUtcNow();
                    // Only when no other in-force membership remains are all of the user's open
                    // sessions in this organization marked revoked.
                    var sessions = await db.StaffSessions.Where(s =>
                        s.UserId == membership.UserId &&
                        s.OrganizationId == organizationId &&
                        s.RevokedAt == null).ToListAsync(token);
                    foreach (var open in sessions)
                    {
                        open.RevokedAt = now;
                        open.RevokedReason = "acesso revogado";
                    }
                }
            }
            // The value only fills RunAsync's type parameter; the public method returns a plain
            // Task.
            return true;
        }, ct);
}
