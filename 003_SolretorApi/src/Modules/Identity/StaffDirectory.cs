using Solretor.Api.Infrastructure;
using Solretor.Api.Shared;
using Solretor.Contracts;
using Microsoft.EntityFrameworkCore;

namespace Solretor.Api.Modules.Identity;

/// <summary>
/// The staff-assignment component of Identity (<c>identity.md</c>): the people an operator can put in
/// charge of a table — a <b>waiter</b> (the one named on the bill) — within the current organization.
/// It lists them (for the floor manager's assignment picker), resolves their display names (so the
/// floor, the bill and the kitchen ticket show names rather than ids) and checks that someone is
/// assignable. A pure read: it never writes, and it is reached only through
/// <see cref="IIdentityModule"/> — no other module queries the user/membership tables directly.
/// </summary>
public sealed class StaffDirectory(MesaDbContext db, TenantContext tenant, TimeProvider time)
{
    /// <summary>
    /// The roles whose holders can be the named person on a table — the waiter, the manager and the
    /// owner (<c>identity.md</c>). Kept as the role codes directly rather than referencing the Dining
    /// assignment enum, which would invert the module dependency.
    /// </summary>
    private static readonly string[] ServingRoles = ["WAITER", "MANAGER", "OWNER"];

    /// <summary>
    /// The active waiters in the current organization, each in force now (an active membership
    /// holding the waiter role scoped to this organization and, if unit-bound, to this unit,
    /// <c>identity.md</c>), ordered by display name. Distinct on the account: someone holding the
    /// role for several units still appears once.
    /// </summary>
    public async Task<IReadOnlyList<StaffMember>> WaitersAsync(CancellationToken ct)
    {
        var organizationId = tenant.OrganizationId;
        // The clock is read once, so every membership in the query is judged against the same
        // instant.
        var now = time.GetUtcNow();

        // Memberships are joined to accounts before filtering, so one waiter with several matching
        // memberships yields one row per membership until the Distinct below collapses them by id
        // and name.
        var candidates = await MembershipQueries.InForce(db.Memberships.AsNoTracking(), now)
            .Join(
                db.AppUsers.AsNoTracking(),
                membership => membership.UserId,
                user => user.Id,
                (membership, user) => new { membership, user })
            .Where(x => x.membership.OrganizationId == organizationId
                        && x.membership.RoleCode == "WAITER"
                        && (x.membership.RestaurantUnitId == null
                            || x.membership.RestaurantUnitId == tenant.UnitId)
                        && x.user.Active)
            .Select(x => new { x.user.Id, x.user.DisplayName })
            .Distinct()
            .ToListAsync(ct);

        // Sorting happens in memory with the current culture, ignoring case, so the order follows
        // the server's culture rather than the database collation; equal names keep no defined
        // order.
        return candidates
            .OrderBy(w => w.DisplayName, StringComparer.CurrentCultureIgnoreCase)
            .Select(w => new StaffMember(w.Id, w.DisplayName))
            .ToList();
    }

    /// <summary>
    /// The display name per user, for the ids given — a floor row stores the waiter's id
    /// (<c>ServingCodes.WaiterId</c>) and the wire needs a name (<c>hospitality.md</c>). Every id a
    /// Dining record can reference is a live account (an assignment is validated against
    /// <see cref="RequireServingStaffAsync"/> and bills are optional rather than guest-specific), so each
    /// resolves; an unmatched id simply has no entry and the caller falls back to showing it.
    /// </summary>
    public async Task<IReadOnlyDictionary<Guid, string>> NamesAsync(
        IEnumerable<Guid> userIds, CancellationToken ct)
    {
        // Duplicates are removed so the id list sent to the database holds each id once.
        var ids = userIds.Distinct().ToList();

        // An empty request returns at once, without a database round trip.
        if (ids.Count == 0)
        {
            return new Dictionary<Guid, string>();
        }

        var organizationId = tenant.OrganizationId;
        // Any membership in this organization is enough, whatever its role or whether it is still
        // in force, and the account need not be active, so names stay resolvable for people who
        // once served here; ids from other organizations get no entry.
        var people = await (
            from user in db.AppUsers.AsNoTracking()
            where ids.Contains(user.Id)
                  && db.Memberships.AsNoTracking().Any(
                      membership => membership.UserId == user.Id
                                    && membership.OrganizationId == organizationId)
            select new { user.Id, user.DisplayName }
        ).ToListAsync(ct);

        return people.ToDictionary(p => p.Id, p => p.DisplayName);
    }

    /// <summary>
    /// Whether <paramref name="userId"/> is an active staff member able to be the named person on a
    /// table — an account (<c>identity.md</c>) in force now (an active membership holding a serving
    /// role scoped to this organization), with its display name. Returns <c>null</c> when
    /// there's no live staff account for that id — the floor manager's assignment isn't sent by the
    /// guest, so the id arrives as an ordinary value rather than a stale or forged session id like
    /// the ordering endpoints'.
    /// </summary>
    public async Task<StaffMember?> RequireServingStaffAsync(Guid userId, CancellationToken ct)
    {
        var organizationId = tenant.OrganizationId;
        var unitId = tenant.UnitId;

        // The account is checked first, so a missing or inactive account returns null without
        // querying memberships.
        var user = await db.AppUsers.AsNoTracking().FirstOrDefaultAsync(u => u.Id == userId, ct);

        if (user is null || !user.Active)
        {
            return null;
        }

        // Any of the serving roles qualifies here, unlike the listing, which offers waiters only.
        var memberships = db.Memberships.AsNoTracking()
            .Where(m => m.UserId == userId
                        && m.OrganizationId == organizationId
                        && ServingRoles.Contains(m.RoleCode));

        // A membership with no unit covers every unit of the organization; a unit-bound one counts
        // only for the current unit.
        var inForce = await MembershipQueries.InForce(memberships, time.GetUtcNow())
            .AnyAsync(m => m.RestaurantUnitId == null || m.RestaurantUnitId == unitId, ct);

        if (!inForce)
        {
            return null;
        }

        return new StaffMember(user.Id, user.DisplayName);
    }
}
