/*
 * Creates a new organization, its first unit and an owner account in one save. ProvisionAsync
 * checks the password length and slug uniqueness, builds both records with one shared timestamp,
 * and then calls AddStaff, which can call AddCredential. Those two helpers only stage rows in the
 * context and never save, so whoever calls them on their own must call SaveChangesAsync
 * afterwards.
 */
using Solretor.Api.Infrastructure;
using Solretor.Api.Modules.Identity;
using Solretor.ServiceDefaults;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;

namespace Solretor.Api.Modules.Tenancy;

// Cria a organização junto com seu proprietário, sem passar pelo login.
public sealed class Provisioning(MesaDbContext db, IPasswordHasher<StaffCredential> hasher, TimeProvider time)
{
    public async Task<(Organization Organization, RestaurantUnit Unit, AppUser Owner)> ProvisionAsync(ProvisionRequest request, CancellationToken ct)
    {
        // Length counts UTF-16 characters, so a 7-character password is rejected and an
        // 8-character one passes.
        if (request.OwnerPassword.Length < 8) throw new BusinessRuleException("A senha do proprietário precisa de pelo menos 8 caracteres.");
        // The check runs before anything is added, so a duplicate slug throws with nothing staged.
        if (await db.Organizations.AnyAsync(o => o.Slug == request.OrganizationSlug, ct)) throw new ConflictException($"A organização {request.OrganizationSlug} já existe.");

        var now = time.GetUtcNow();
        var organization = new Organization { Id = Guid.NewGuid(), Slug = request.OrganizationSlug, LegalName = request.LegalName, TradeName = request.TradeName, CreatedAt = now, UpdatedAt = now };
        var unit = new RestaurantUnit { Id = Guid.NewGuid(), OrganizationId = organization.Id, Slug = request.UnitSlug, Name = request.UnitName, CreatedAt = now, UpdatedAt = now };
        db.Organizations.Add(organization);
        db.RestaurantUnits.Add(unit);

        // A null unitId leaves the owner's membership without a unit. With login "ana" and slug
        // "padaria-do-ze", the subject becomes "local:ana@padaria-do-ze".
        var owner = AddStaff(organization.Id, null, $"local:{request.OwnerLogin}@{request.OrganizationSlug}", request.OwnerDisplayName, "OWNER", request.OwnerLogin, request.OwnerPassword, now);
        // The organization, unit, user, membership and credential are all written in this single
        // SaveChanges call.
        await db.SaveChangesAsync(ct);
        return (organization, unit, owner);
    }

    // Pessoa, vínculo e acesso.
    public AppUser AddStaff(Guid organizationId, Guid? unitId, string subject, string displayName, string role, string? login, string? password, DateTimeOffset now)
    {
        var user = new AppUser { Id = Guid.NewGuid(), Subject = subject, DisplayName = displayName, CreatedAt = now, UpdatedAt = now };
        db.AppUsers.Add(user);
        db.Memberships.Add(new Membership { Id = Guid.NewGuid(), UserId = user.Id, OrganizationId = organizationId, RestaurantUnitId = unitId, RoleCode = role, CreatedAt = now });
        // The credential is added only when both login and password are given. Otherwise the user
        // has a membership but no way to sign in.
        if (login is not null && password is not null) AddCredential(organizationId, user.Id, login, password, now);
        return user;
    }

    public void AddCredential(Guid organizationId, Guid userId, string login, string password, DateTimeOffset now)
    {
        var credential = new StaffCredential { UserId = userId, OrganizationId = organizationId, Login = login, PasswordChangedAt = now };
        // The hash is set before the credential is added, so the row is never staged without one.
        credential.PasswordHash = hasher.HashPassword(credential, password);
        db.StaffCredentials.Add(credential);
    }
}
