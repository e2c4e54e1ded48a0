using Solretor.Api.Infrastructure;
using Solretor.Api.Modules.Cash;
using Solretor.Api.Modules.Couvert;
using Solretor.Api.Modules.Printing;
using Solretor.Api.Modules.Service;
using Solretor.Api.Modules.Tenancy;
using Solretor.Contracts;
using Solretor.ServiceDefaults;
using Microsoft.EntityFrameworkCore;

namespace Solretor.Api.Modules.Identity;

/// <summary>
/// Constrói o retrato de um terminal: a unidade onde trabalha, quem trabalha nela, a atração de hoje,
/// o caixa aberto, quem está dentro do aparelho e o que espera atenção (comandas abertas e impressões
/// pendentes). O cliente monta a tela quase sem chamadas em seguida.
///
/// A unidade do terminal sai da última sessão de pessoa nele mais a filiação dessa pessoa; sem isso,
/// da organização do terminal quando esta tem uma única unidade ativa. Sem unidade a resposta é Not Found.
/// </summary>
public sealed partial class TerminalWelcomeService(MesaDbContext db, TimeProvider time)
{
    public const string ClientHeader = "X-Client-Id";

    public async Task<TerminalWelcomeResponse> BuildAsync(Guid clientId, CancellationToken ct)
    {
        var terminal = await db.Terminals.AsNoTracking().FirstOrDefaultAsync(t => t.Id == clientId, ct);
        // A revoked terminal gets the same answer as an unknown one, so the response doesn't
        // reveal that the device was once registered.
        if (terminal is null || terminal.RevokedAt is not null)
            throw new NotFoundException("terminal_unknown", "Este terminal ainda não é conhecido por este servidor.");

        var unitId = await UnitOfAsync(terminal, ct);
        if (unitId is null)
            throw new NotFoundException("terminal_unit_unknown",
                "Este terminal ainda não trabalhou em nenhuma unidade deste servidor.");

        // The unit is read with First, so it must still exist; an id from a membership pointing at
        // a deleted unit throws here instead of returning Not Found.
        var unit = await db.RestaurantUnits.AsNoTracking().FirstAsync(u => u.Id == unitId.Value, ct);

        var operators = await OperatorsAsync(terminal.OrganizationId, unitId.Value, ct);
        var shift = await ShiftAsync(terminal.OrganizationId, unitId.Value, ct);
        var attraction = await AttractionAsync(unit, ct);
        var signedIn = await SignedInAsync(terminal.Id, terminal.OrganizationId, unitId.Value, ct);

        // Tabs awaiting payment still need attention on the floor, so they count together with
        // open ones.
        var attentionCount = await db.ServiceSessions.AsNoTracking()
            .Where(s => s.RestaurantUnitId == unitId.Value
                     && (s.Status == ServiceSessionStatus.Open || s.Status == ServiceSessionStatus.AwaitingPayment))
            .CountAsync(ct);

        // Failed jobs stay in the count until they succeed or leave these states; otherwise they
        // would drop silently from the badge.
        var pendingPrints = await db.PrintJobs.AsNoTracking()
            .Where(j => j.RestaurantUnitId == unitId.Value
                     && (j.Status == PrintJobStatus.Pending || j.Status == PrintJobStatus.Failed))
            .CountAsync(ct);

        return new TerminalWelcomeResponse(
            unit.Id,
            unit.Name,
            operators,
            shift,
            attraction,
            signedIn,
            attentionCount,
            pendingPrints);
    }

    /// <summary>
    /// De que unidade é este terminal.
    ///
    /// Primeiro pelo passado recente: a última sessão dele, e a unidade na filiação dessa pessoa. É
    /// preciso que a filiação seja da mesma organização que o terminal — uma pessoa no staff de várias
    /// unidades pode ter filiações antigas suas em sítios que já não são dela.
    ///
    /// Sem isso cai-se na organização: se há uma única unidade ativa, é essa; se há várias, não se chuta.
    /// </summary>
    private async Task<Guid?> UnitOfAsync(Terminal terminal, CancellationToken ct)
    {
        // Only the latest session matters here, whether revoked or expired; it still shows where
        // the device last worked.
        var userId = await db.StaffSessions.AsNoTracking()
            .Where(s => s.TerminalId == terminal.Id)
            .OrderByDescending(s => s.CreatedAt)
            .Select(s => (Guid?)s.UserId)
            .FirstOrDefaultAsync(ct);

        if (userId is not null)
        {
            // The filter on the terminal's organization keeps an old membership of the same person
            // elsewhere from choosing a unit outside this organization.
            var fromRecent = await MembershipQueries.InForce(
                    db.Memberships.AsNoTracking()
                        .Where(m => m.UserId == userId
                                 && m.OrganizationId == terminal.OrganizationId
                                 && m.RestaurantUnitId != null),
                    time.GetUtcNow())
                .Select(m => m.RestaurantUnitId)
                .FirstOrDefaultAsync(ct);

            // A person whose in-force memberships are all organization-wide yields no unit here,
            // so the lookup falls through to the organization's active units.
            if (fromRecent is not null) return fromRecent;
        }

        var unitIds = await db.RestaurantUnits.AsNoTracking()
            .Where(u => u.OrganizationId == terminal.OrganizationId && u.Active)
            .Select(u => u.Id)
            .Take(2)
            .ToListAsync(ct);

        // Take(2) above is enough to tell one active unit from several; with zero or two or more
        // the terminal gets no unit rather than a guess.
        return unitIds.Count == 1 ? unitIds[0] : null;
    }

    /// <summary>A caixa em funcionamento, com o nome de quem a abriu e desde quando.</summary>
    private async Task<TerminalShiftResponse?> ShiftAsync(Guid organizationId, Guid unitId, CancellationToken ct)
    {
        // If several registers are open in the unit, the one opened earliest is reported.
        var session = await db.CashSessions.AsNoTracking()
            .Join(db.CashRegisters.AsNoTracking(), s => s.CashRegisterId, r => r.Id, (session, register) => new { session, register })
            .Where(x => x.session.RestaurantUnitId == unitId && x.session.Status == CashSessionStatus.Open)
            .OrderBy(x => x.session.OpenedAt)
            .Select(x => new { x.register.Name, x.session.OpenedByUserId, x.session.OpenedAt })
            .FirstOrDefaultAsync(ct);
        if (session is null) return null;

        var openedBy = await NameOfAsync(organizationId, session.OpenedByUserId, ct);
        return new TerminalShiftResponse(session.Name, openedBy, session.OpenedAt);
    }

    /// <summary>A atração de hoje, se a unidade tem o couvert ligado; caso contrário sai null.</summary>
    private async Task<CouvertAttractionResponse?> AttractionAsync(RestaurantUnit unit, CancellationToken ct)
    {
        var settings = await db.CouvertSettings.AsNoTracking().FirstOrDefaultAsync(c => c.RestaurantUnitId == unit.Id, ct);
        if (settings is null || !settings.Enabled) return null;

        // "Today" is the unit's local calendar day, not the UTC one; near midnight the two differ,
        // and using UTC would show the previous or next day's act.
        var today = DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(time.GetUtcNow(), unit.Zone()).DateTime);
        var live = await db.CouvertAttractions.AsNoTracking()
            .FirstOrDefaultAsync(a => a.RestaurantUnitId == unit.Id && a.PerformsOn == today && a.Active, ct);

        return live is null
            ? null
            : new CouvertAttractionResponse(live.Id, live.PerformsOn, live.Name,
                live.StartsAt.ToString("HH\\:mm"), live.EndsAt.ToString("HH\\:mm"), live.AmountCents, live.Active);
    }

    /// <summary>Quem está dentro de <em>este</em> aparelho, se estiver.</summary>
    private async Task<TerminalSignedInResponse?> SignedInAsync(Guid terminalId, Guid organizationId, Guid unitId, CancellationToken ct)
    {
        var now = time.GetUtcNow();
        // Unlike the unit lookup, only sessions still valid at this instant count here, and the
        // newest one wins when several are live.
        var session = await db.StaffSessions.AsNoTracking()
            .Where(s => s.TerminalId == terminalId && s.RevokedAt == null && s.ExpiresAt > now)
            .OrderByDescending(s => s.CreatedAt)
            .Select(s => new { s.UserId, s.CreatedAt })
            .FirstOrDefaultAsync(ct);
        if (session is null) return null;

        // A membership without a unit counts as organization-wide, so it also supplies the role
        // for this unit. If no membership is in force, role stays null while the session is still
        // reported.
        var role = await MembershipQueries.InForce(
                db.Memberships.AsNoTracking()
                    .Where(m => m.UserId == session.UserId && m.OrganizationId == organizationId
                             && (m.RestaurantUnitId == null || m.RestaurantUnitId == unitId)),
                time.GetUtcNow())
            .Select(m => m.RoleCode)
            .FirstOrDefaultAsync(ct);

        var name = await NameOfAsync(organizationId, session.UserId, ct);
        return new TerminalSignedInResponse(name, role, session.CreatedAt);
    }

    private async Task<string> NameOfAsync(Guid organizationId, Guid userId, CancellationToken ct)
    {
        var name = await db.AppUsers.AsNoTracking()
            .Where(u => u.Id == userId
                     && db.Memberships.Any(m => m.UserId == u.Id && m.OrganizationId == organizationId))
            .Select(u => u.DisplayName)
            .FirstOrDefaultAsync(ct);
        return name ?? "—";
    }
}
