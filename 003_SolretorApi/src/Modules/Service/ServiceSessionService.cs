using Solretor.Api.Infrastructure;
using Solretor.Api.Modules.Identity;
using Solretor.Api.Modules.Licensing;
using Solretor.Api.Modules.Ordering;
using Solretor.Api.Modules.Restaurant;
using Solretor.Api.Shared;
using Solretor.Contracts;
using Solretor.ServiceDefaults;
using Microsoft.EntityFrameworkCore;

namespace Solretor.Api.Modules.Service;

/// <summary>
/// The memory of the unit's work with the room: service sessions, their tables
/// and tabs.
///
/// A session is the consumption episode behind one or more tables. Every open
/// session holds its tables, and a table held by an open session cannot be held
/// by another one. At least one of the session's tables is in it once created, and
/// losing the last one is a business rule of its own rather than a mechanical
/// erroring: a dine-in session has to answer to a bill, and this class is the one
/// that knows what a bill means.
/// </summary>
public sealed class ServiceSessionService
{
    /// <summary>What the floor plan, the KDS and the waiter's app call this episode.</summary>
    public const string Aggregate = "ServiceSession";

    private readonly MesaDbContext db;
    private readonly TenantContext tenant;
    private readonly UnitOfWork unitOfWork;
    private readonly UnitSequences sequences;
    private readonly OutboxWriter outbox;
    private readonly AuditWriter audit;
    private readonly StaffDirectory staff;
    private readonly LicenseGate license;
    private readonly TimeProvider clock;

    public ServiceSessionService(MesaDbContext db, TenantContext tenant, UnitOfWork unitOfWork,
        UnitSequences sequences, OutboxWriter outbox, AuditWriter audit, StaffDirectory staff,
        LicenseGate license, TimeProvider time)
    {
        this.db = db;
        this.tenant = tenant;
        this.unitOfWork = unitOfWork;
        this.sequences = sequences;
        this.outbox = outbox;
        this.audit = audit;
        this.staff = staff;
        this.license = license;
        clock = time;
    }

    public Task<SessionResponse> OpenAsync(OpenSessionRequest request, CancellationToken ct) =>
        unitOfWork.RunAsync(
            async token =>
            {
                // The first tab is dropped here, and the response lists it among the session's
                // tabs anyway.
                var (session, _) = await OpenInTransactionAsync(request, token);

                return await ToResponseAsync(session, token);
            },
            ct);

    /// <summary>
    /// Opens the episode inside a unit of work the caller is already running —
    /// for instance, so the comanda section is opened in the very transaction that
    /// opens the session and never exists without one.
    /// </summary>
    internal async Task<(ServiceSession Session, Tab FirstTab)> OpenInTransactionAsync(
        OpenSessionRequest request, CancellationToken token, int? cardNumber = null)
    {
        // The license is checked before anything is read or written, so a refused license leaves
        // no session and uses up no sequence number.
        license.EnsureCanStartNewWork();

        var kind = request.Kind is null
            ? ServiceSessionKind.DineIn
            : WireEnum.Parse<ServiceSessionKind>(request.Kind);
        var tableIds = request.TableIds ?? Array.Empty<Guid>();

        if (kind == ServiceSessionKind.DineIn && tableIds.Count == 0)
            throw new BusinessRuleException("Atendimento no salão exige ao menos uma mesa.");

        var now = clock.GetUtcNow();
        var unitId = tenant.UnitId;

        var session = new ServiceSession
        {
            Id = Guid.CreateVersion7(),
            OrganizationId = tenant.OrganizationId,
            RestaurantUnitId = unitId,
            Code = await sequences.NextAsync(unitId, "service_session", token),
            Kind = kind,
            GuestCount = request.GuestCount ?? 1,
            Notes = request.Notes,
            OpenedByUserId = tenant.UserId,
            WaiterUserId = tenant.UserId,
            OpenedAt = now
        };

        db.ServiceSessions.Add(session);
        // The session row is saved before any table is attached, so it already exists when the
        // link rows that point at it are written.
        await db.SaveChangesAsync(token);

        // Repeated ids are attached once. With TableIds null or empty a dine-in request has
        // already been refused above, so only other kinds can open with no table.
        foreach (var tableId in tableIds.Distinct())
            await AttachTableAsync(session, tableId, now, token);

        const string DefaultTabLabel = "Comanda 1";

        var firstTab = new Tab
        {
            Id = Guid.CreateVersion7(),
            OrganizationId = session.OrganizationId,
            ServiceSessionId = session.Id,
            Label = string.IsNullOrWhiteSpace(request.FirstTabLabel)
                ? DefaultTabLabel
                : request.FirstTabLabel.Trim(),
            // The balcão section reuses the card where it is; table sessions carry none.
            CardNumber = cardNumber,
            RestaurantUnitId = cardNumber is not null ? unitId : null,
            CreatedAt = now
        };

        db.Tabs.Add(firstTab);
        Publish(session, "service_session.opened");
        audit.Record("CREATE", Aggregate, session.Id,
            after: new { session.Code, Kind = WireEnum.ToWire(session.Kind), cardNumber });
        // This one save writes the first tab, and it goes in the same transaction as the outbox
        // event and the audit entry for the opening.
        await db.SaveChangesAsync(token);
        // The counter moves only after the save has succeeded. A save that throws leaves the
        // opening uncounted.
        Telemetry.SessionsOpened.Add(1);

        return (session, firstTab);
    }

    // ---------------------------------------------------------------------
    // Reads
    // ---------------------------------------------------------------------

    /// <summary>The atendimentos that are still answerable to the room: open or awaiting payment.</summary>
    public async Task<IReadOnlyList<SessionResponse>> ListLiveAsync(CancellationToken ct)
    {
        var unitId = tenant.UnitId;

        var sessions = await db.ServiceSessions.AsNoTracking()
            .Where(s => s.RestaurantUnitId == unitId
                && (s.Status == ServiceSessionStatus.Open || s.Status == ServiceSessionStatus.AwaitingPayment))
            .OrderBy(s => s.OpenedAt)
            .ToListAsync(ct);

        var responses = new List<SessionResponse>(sessions.Count);
        foreach (var session in sessions)
            responses.Add(await ToResponseAsync(session, ct));

        return responses;
    }

    public async Task<SessionResponse> GetAsync(Guid sessionId, CancellationToken ct)
    {
        var session = await LoadAsync(sessionId, ct);

        return await ToResponseAsync(session, ct);
    }

    public Task<TabResponse> CreateTabAsync(Guid sessionId, CreateTabRequest request, CancellationToken ct) =>
        unitOfWork.RunAsync(
            async token =>
            {
                var session = await LoadLiveAsync(sessionId, token);

                var tab = new Tab
                {
                    Id = Guid.CreateVersion7(),
                    OrganizationId = session.OrganizationId,
                    ServiceSessionId = session.Id,
                    Label = request.Label.Trim(),
                    Kind = request.Group == true ? TabKind.Group : TabKind.Individual,
                    CreatedAt = clock.GetUtcNow()
                };

                db.Tabs.Add(tab);
                Publish(session, "service_session.tabs_changed");

                return ToResponse(tab);
            },
            ct);

    public Task<SessionResponse> AssignWaiterAsync(Guid sessionId, AssignWaiterRequest request, CancellationToken ct) =>
        unitOfWork.RunAsync(
            async token =>
            {
                var session = await LoadLiveAsync(sessionId, token);
                var waiter = await staff.RequireServingStaffAsync(request.WaiterUserId!.Value, token)
                    ?? throw new BusinessRuleException("waiter_not_staff", "Esta pessoa não pode ser a responsável pela mesa nesta unidade.");

                if (session.WaiterUserId != waiter.UserId)
                {
                    var before = session.WaiterUserId;
                    session.WaiterUserId = waiter.UserId;
                    Publish(session, "service_session.waiter_assigned");
                    audit.Record("TRANSFER", Aggregate, session.Id,
                        before: new { WaiterUserId = before },
                        after: new { WaiterUserId = waiter.UserId });
                    await db.SaveChangesAsync(token);
                }

                return await ToResponseAsync(session, token);
            },
            ct);

    /// <summary>Puts another table in the same session — the second table of a grouped one.</summary>
    public Task<SessionResponse> AttachTableAsync(Guid sessionId, Guid tableId, CancellationToken ct) =>
        unitOfWork.RunAsync(
            async token =>
            {
                var session = await LoadLiveAsync(sessionId, token);

                await AttachTableAsync(session, tableId, clock.GetUtcNow(), token);

                Publish(session, "service_session.tables_changed");
                audit.Record("UPDATE", Aggregate, session.Id, "attach table",
                    after: new { TableId = tableId });
                await db.SaveChangesAsync(token);

                return await ToResponseAsync(session, token);
            },
            ct);

    /// <summary>
    /// Takes a table out of the session — how a grouped session splits back into
    /// two, when its clients sit down apart.
    /// </summary>
    public Task<SessionResponse> DetachTableAsync(Guid sessionId, Guid tableId, CancellationToken ct) =>
        unitOfWork.RunAsync(
            async token =>
            {
                var session = await LoadLiveAsync(sessionId, token);

                var links = await db.ServiceSessionTables
                    .Where(l => l.ServiceSessionId == session.Id && l.ReleasedAt == null)
                    .ToListAsync(token);

                var link = links.FirstOrDefault(l => l.RestaurantTableId == tableId)
                    ?? throw new NotFoundException("A mesa não está neste atendimento.");

                // This is checked only after the table has been found in the session. A table that
                // is not in it gives NotFound, even when it would also have been the last one.
                // Sessions of other kinds may lose every table.
                if (links.Count == 1 && session.Kind == ServiceSessionKind.DineIn)
                    throw new BusinessRuleException("last_table", "Atendimento no salão precisa manter ao menos uma mesa.");

                link.ReleasedAt = clock.GetUtcNow();

                Publish(session, "service_session.tables_changed");
                audit.Record("UPDATE", Aggregate, session.Id, "detach table",
                    before: new { TableId = tableId });
                await db.SaveChangesAsync(token);

                return await ToResponseAsync(session, token);
            },
            ct);

    /// <summary>
    /// Moves one table from the session into another one of the unit.
    /// </summary>
    public Task<SessionResponse> TransferTableAsync(Guid sessionId, TransferTableRequest request, CancellationToken ct) =>
        unitOfWork.RunAsync(
            async token =>
            {
                var from = request.FromTableId!.Value;
                var to = request.ToTableId!.Value;

                // Ids are compared before any load, so a same-table request fails without touching
                // the database.
                if (from == to)
                    throw new BusinessRuleException("same_table", "Escolha uma mesa diferente da atual.");

                var session = await LoadLiveAsync(sessionId, token);

                var link = await db.ServiceSessionTables
                    .FirstOrDefaultAsync(l => l.ServiceSessionId == session.Id && l.RestaurantTableId == from
                        && l.ReleasedAt == null, token)
                    ?? throw new NotFoundException("A mesa de origem não está neste atendimento.");

                if (await db.ServiceSessionTables.AnyAsync(l => l.ServiceSessionId == session.Id
                        && l.RestaurantTableId == to && l.ReleasedAt == null, token))
                    throw new ConflictException("table_occupied", "A mesa de destino já está neste atendimento.");

                // The old link and the new one share one timestamp, so the table history has no
                // gap between release and join.
                var now = clock.GetUtcNow();
                link.ReleasedAt = now;
                // The source link is released and saved before the target is attached. A target
                // already held by this very session is refused above, so transferring between two
                // tables of the same session does not silently merge. A refusal throws, and the unit of
                // work is expected to roll the release back.
                await db.SaveChangesAsync(token);

                await AttachTableAsync(session, to, now, token);

                Publish(session, "service_session.tables_changed");
                audit.Record("TRANSFER", Aggregate, session.Id, "transfer table",
                    before: new { TableId = from }, after: new { TableId = to });
                await db.SaveChangesAsync(token);

                return await ToResponseAsync(session, token);
            },
            ct);

    /// <summary>A comanda by id, enforcing the unit boundary through its session.</summary>
    public async Task<Tab> LoadTabAsync(Guid tabId, CancellationToken ct)
    {
        var tab = await db.Tabs.FirstOrDefaultAsync(t => t.Id == tabId, ct)
            ?? throw NotFoundException.Of("Comanda", tabId);

        // The organization is checked before the session query, so a tab from another organization
        // never reveals whether its session exists. SingleAsync assumes every tab has its session.
        tenant.RequireSameOrganization(tab.OrganizationId);

        // The unit of a comanda is the unit of the episode it hangs from.
        var unitId = await db.ServiceSessions.AsNoTracking()
            .Where(x => x.Id == tab.ServiceSessionId)
            .Select(x => x.RestaurantUnitId)
            .SingleAsync(ct);

        tenant.RequireSameUnit(unitId);

        return tab;
    }

    /// <summary>A read returns nothing it is not allowed to see.</summary>
    public async Task<ServiceSession> LoadAsync(Guid sessionId, CancellationToken ct)
    {
        var session = await db.ServiceSessions.FirstOrDefaultAsync(s => s.Id == sessionId, ct)
            ?? throw NotFoundException.Of("Atendimento", sessionId);

        tenant.RequireSameOrganization(session.OrganizationId);
        tenant.RequireSameUnit(session.RestaurantUnitId);

        return session;
    }

    /// <summary>
    /// Loads the episode under a row lock, so that no other writer can change it
    /// between a read-under-lock and the write that depends on it.
    /// </summary>
    public async Task<ServiceSession> LoadForUpdateAsync(Guid sessionId, CancellationToken ct)
    {
        // FromSql turns the interpolated id into a parameter. The row lock holds until the
        // surrounding transaction ends, so this is only useful inside a unit of work.
        var session = (await db.ServiceSessions
            .FromSql($"select * from service_session where id = {sessionId} for update")
            .ToListAsync(ct)).SingleOrDefault()
            ?? throw NotFoundException.Of("Atendimento", sessionId);

        tenant.RequireSameOrganization(session.OrganizationId);
        tenant.RequireSameUnit(session.RestaurantUnitId);

        return session;
    }

    // ---------------------------------------------------------------------
    // Used by the other modules
    // ---------------------------------------------------------------------

    /// <summary>An order reached the kitchen: the session is awaiting payment until it is settled.</summary>
    public void MarkAwaitingPayment(ServiceSession session)
    {
        // A session already awaiting payment is left alone, so repeated orders publish the event
        // only once. Closed sessions are not touched.
        if (session.Status == ServiceSessionStatus.Open)
        {
            session.Status = ServiceSessionStatus.AwaitingPayment;
            Publish(session, "service_session.awaiting_payment");
        }
    }

    /// <summary>
    /// Settled: the episode closes, and every table keeps what the guests left on
    /// it — cleaning, not free. The floor only becomes available table by table,
    /// when each one is marked clean.
    /// </summary>
    public async Task CloseSettledAsync(ServiceSession session, CancellationToken ct)
    {
        var now = clock.GetUtcNow();

        // Status and close stamps are set before the related rows are loaded. Nothing is saved
        // here, and the caller owns the transaction and the save.
        session.Status = ServiceSessionStatus.Closed;
        session.ClosedAt = now;
        session.ClosedByUserId = tenant.UserId;

        var links = await db.ServiceSessionTables
            .Where(l => l.ServiceSessionId == session.Id && l.ReleasedAt == null)
            .ToListAsync(ct);

        var tableIds = links.Select(l => l.RestaurantTableId).ToList();

        // Tables are loaded through the still-open links, so a table detached earlier is not
        // marked for cleaning by this close.
        var tables = await db.RestaurantTables
            .Where(t => tableIds.Contains(t.Id))
            .ToListAsync(ct);

        foreach (var link in links)
            link.ReleasedAt = now;

        foreach (var table in tables)
            table.MarkCleaning(now, session.Id);

        // Closing the session closes every comanda still open under it, so the
        // open/closed state of the cards and of the comandas cannot drift apart.
        var tabs = await db.Tabs
            .Where(t => t.ServiceSessionId == session.Id && t.Status == TabStatus.Open)
            .ToListAsync(ct);

        foreach (var tab in tabs)
        {
            tab.Status = TabStatus.Closed;
            tab.ClosedAt = now;
        }

        Publish(session, "service_session.closed");
        audit.Record("CLOSE", Aggregate, session.Id, after: new { session.Code });
    }

    /// <summary>An accidental closing can be undone.</summary>
    public void Reopen(ServiceSession session, string? reason)
    {
        // Reopening an open or awaiting session is a conflict, not a no-op.
        if (session.Status != ServiceSessionStatus.Closed)
            throw new ConflictException("Só um atendimento encerrado pode ser reaberto.");

        // A reopened session returns to awaiting payment, not to open, because it was closed on a
        // settlement. Its tables and tabs stay as the close left them, released and closed.
        session.Status = ServiceSessionStatus.AwaitingPayment;
        session.ReopenedAt = clock.GetUtcNow();
        session.ClosedAt = null;
        session.ClosedByUserId = null;

        Publish(session, "service_session.reopened");
        audit.Record("REOPEN", Aggregate, session.Id, reason,
            before: new { Status = WireEnum.ToWire(ServiceSessionStatus.Closed) },
            after: new { Status = WireEnum.ToWire(session.Status) });
    }

    /// <summary>The loaded session must be live; any other state is a conflict.</summary>
    public async Task<ServiceSession> LoadLiveAsync(Guid sessionId, CancellationToken ct)
    {
        var session = await LoadAsync(sessionId, ct);

        if (!session.IsLive)
            throw new ConflictException("session_not_open", $"O atendimento não está aberto: {WireEnum.ToWire(session.Status)}");

        return session;
    }

    /// <summary>The tabs of a session, oldest first — the order the waiter built them.</summary>
    public async Task<IReadOnlyList<Tab>> TabsAsync(Guid sessionId, CancellationToken ct) =>
        await db.Tabs.Where(t => t.ServiceSessionId == sessionId)
            .OrderBy(t => t.CreatedAt)
            .ToListAsync(ct);

    // ---------------------------------------------------------------------
    // Mechanics
    // ---------------------------------------------------------------------

    private async Task AttachTableAsync(ServiceSession session, Guid tableId, DateTimeOffset now, CancellationToken token)
    {
        var table = await db.RestaurantTables.FirstOrDefaultAsync(t => t.Id == tableId, token)
            ?? throw NotFoundException.Of("Mesa", tableId);

        tenant.RequireSameOrganization(table.OrganizationId);
        tenant.RequireSameUnit(table.RestaurantUnitId);

        if (!table.Active)
            throw new BusinessRuleException($"Mesa inativa: {table.Code}");

        // Attaching a table twice is a no-op, not a second link.
        var current = await db.ServiceSessionTables
            .FirstOrDefaultAsync(l => l.RestaurantTableId == tableId && l.ReleasedAt == null, token);

        if (current is not null)
        {
            if (current.ServiceSessionId != session.Id)
                throw new ConflictException("table_occupied", $"A mesa {table.Code} já está ocupada.");

            return;
        }

        db.ServiceSessionTables.Add(new ServiceSessionTable
        {
            Id = Guid.CreateVersion7(),
            OrganizationId = session.OrganizationId,
            ServiceSessionId = session.Id,
            RestaurantTableId = tableId,
            JoinedAt = now
        });

        // Sitting down clears what had been left behind — the guest does not
        // wait for the cleaner.
        table.ClearCleaning();
        // Each attach saves on its own, so the next attach within the same call sees this link in
        // its query.
        await db.SaveChangesAsync(token);
    }

    /// <summary>Records a session event for the floor plan, the KDS and the waiter's app.</summary>
    public void Publish(ServiceSession session, string eventType) =>
        outbox.Record(session.OrganizationId, session.RestaurantUnitId, Aggregate, session.Id, eventType, new
        {
            SessionId = session.Id,
            session.Code,
            Status = WireEnum.ToWire(session.Status)
        });

    // ---------------------------------------------------------------------
    // Mapping and audit
    // ---------------------------------------------------------------------

    /// <summary>
    /// The episode as the other apps read it. Its tables come with the floor plan
    /// that names them, the floor plan being a module above this one.
    /// </summary>
    public async Task<SessionResponse> ToResponseAsync(ServiceSession session, CancellationToken ct)
    {
        // Only tables still linked are listed, in the order they joined.
        var tables = await (
            from link in db.ServiceSessionTables.AsNoTracking()
            join table in db.RestaurantTables.AsNoTracking() on link.RestaurantTableId equals table.Id
            where link.ServiceSessionId == session.Id && link.ReleasedAt == null
            orderby link.JoinedAt
            select new SessionTableResponse(table.Id, table.Code, table.Label, link.JoinedAt))
            .ToListAsync(ct);

        var tabs = await db.Tabs.AsNoTracking()
            .Where(t => t.ServiceSessionId == session.Id)
            .OrderBy(t => t.CreatedAt)
            .ToListAsync(ct);

        // Guest totals: sum of non-cancelled order items, split by draft status.
        var totals = await db.OrderItems.AsNoTracking()
            .Join(db.CustomerOrders.AsNoTracking(),
                item => item.OrderId, order => order.Id,
                (item, order) => new { item, order })
            .Where(x => x.order.ServiceSessionId == session.Id && x.item.Status != OrderStatus.Cancelled)
            .GroupBy(x => x.item.Status == OrderStatus.Draft, x => x.item)
            .Select(g => new { Draft = g.Key, Total = g.Sum(i => i.TotalPriceCents) })
            .ToListAsync(ct);

        var submittedTotal = totals.Where(t => !t.Draft).Sum(t => t.Total);
        var draftTotal = totals.Where(t => t.Draft).Sum(t => t.Total);

        // With no matching user the waiter name is null, not an error.
        var waiterName = await db.AppUsers.AsNoTracking()
            .Where(u => u.Id == session.WaiterUserId)
            .Select(u => u.DisplayName)
            .FirstOrDefaultAsync(ct);

        return new SessionResponse(
            session.Id,
            session.Code,
            WireEnum.ToWire(session.Kind),
            WireEnum.ToWire(session.Status),
            session.GuestCount,
            session.Notes,
            session.OpenedAt,
            session.ClosedAt,
            session.WaiterUserId,
            waiterName,
            submittedTotal,
            draftTotal,
            Money.OfCents(submittedTotal).Plus(Money.OfCents(draftTotal)).Cents,
            tables,
            tabs.Select(ToResponse).ToList());
    }

    /// <summary>
    /// The comanda as the guest's screen reads it, with the document masked.
    /// </summary>
    internal static TabResponse ToResponse(Tab tab) => new(
        tab.Id,
        tab.Label,
        WireEnum.ToWire(tab.Kind),
        WireEnum.ToWire(tab.Status),
        tab.CreatedAt,
        tab.CardNumber,
        tab.CustomerName,
        tab.CustomerPhone,
        GuestContact.MaskDocument(tab.CustomerDocument));
}
