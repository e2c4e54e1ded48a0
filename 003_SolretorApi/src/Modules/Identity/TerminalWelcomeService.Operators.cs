using Solretor.Contracts;
using Microsoft.EntityFrameworkCore;

namespace Solretor.Api.Modules.Identity;

public sealed partial class TerminalWelcomeService
{
    /// <summary>
    /// Quem pode entrar neste terminal: as pessoas ativas com login de equipe na organização e um
    /// vínculo em vigor que cubra a unidade, com o papel desse vínculo, em ordem de nome.
    /// </summary>
    private async Task<IReadOnlyList<TerminalOperatorResponse>> OperatorsAsync(Guid organizationId, Guid unitId, CancellationToken ct)
    {
        var rows = await MembershipQueries.InForce(
                db.Memberships.AsNoTracking()
                    .Where(m => m.OrganizationId == organizationId
                             && (m.RestaurantUnitId == null || m.RestaurantUnitId == unitId)),
                time.GetUtcNow())
            .Join(db.StaffCredentials.AsNoTracking().Where(c => c.OrganizationId == organizationId),
                m => m.UserId, c => c.UserId, (m, c) => new { m.UserId, m.RoleCode, m.RestaurantUnitId, m.CreatedAt, c.Login })
            .Join(db.AppUsers.AsNoTracking().Where(u => u.Active),
                x => x.UserId, u => u.Id, (x, u) => new { x.UserId, x.RoleCode, x.RestaurantUnitId, x.CreatedAt, x.Login, u.DisplayName })
            .ToListAsync(ct);

        // One entry per person: the role held in this unit wins over an organization-wide one, and
        // the newest over older ones. Names are encrypted at rest, so they are sorted here.
        return rows
            .GroupBy(r => r.UserId)
            .Select(g => g.OrderBy(r => r.RestaurantUnitId is null).ThenByDescending(r => r.CreatedAt).First())
            .OrderBy(r => r.DisplayName, StringComparer.CurrentCultureIgnoreCase)
            .Select(r => new TerminalOperatorResponse(r.Login, r.DisplayName, r.RoleCode))
            .ToList();
    }
}
