/*
 * Manages comandas, which are numbered tabs within a restaurant unit. OpenAsync runs inside a unit
 * of work and refuses a number that is already open in the unit. It then either gives the number
 * to the one empty open tab of a named live session, adds a new tab to that session, or opens a
 * new session whose tab carries the number. Every read goes through DescribeAsync, which combines
 * a Dapper aggregate over tabs, sessions and order items with an EF lookup of customer names and a
 * query of attached tables. Customer contact is normalized by Contact, applied by HandTo or
 * SetCustomerAsync, and audited through Masked.
 */
using Dapper;
using Microsoft.EntityFrameworkCore;
using Solretor.Api.Infrastructure;
using Solretor.Api.Modules.Ordering;
using Solretor.Api.Shared;
using Solretor.Contracts;
using Solretor.ServiceDefaults;
using Npgsql;

namespace Solretor.Api.Modules.Service;

// Comandas — numbered kitchen tickets, decoupled from the customer's table. Opening one
// binds a tab to the number (creating the session and its tab when no session was named);
// a number that is already in use in the unit is refused.
public sealed class ComandaService(
    MesaDbContext db,
    NpgsqlDataSource dataSource,
    TenantContext tenant,
    UnitOfWork unitOfWork,
    ServiceSessionService sessions,
    AuditWriter audit,
    TimeProvider time)
{
    /// <summary>
    /// The contact is validated before the unit of work starts, so a bad contact fails before any
    /// query runs. The tab id leaves the unit of work, and the response is read afterwards on a
    /// separate connection.
    /// </summary>
    public async Task<ComandaResponse> OpenAsync(OpenComandaRequest request, CancellationToken ct)
    {
        var number = request.Number;
        var customer = Contact(request.Customer);
        var tabId = await unitOfWork.RunAsync(async token =>
        {
            // The check runs inside the same unit of work as the insert or update that follows it.
            await RequireFreeAsync(number, token);
            // A blank or missing label falls back to the number, so number 12 becomes "Comanda
            // 12".
            var label = string.IsNullOrWhiteSpace(request.Label) ? $"Comanda {number}" : request.Label.Trim();

            if (request.ServiceSessionId is { } sessionId)
            {
                var session = await sessions.LoadLiveAsync(sessionId, token);

                var open = await db.Tabs
                    .Where(t => t.ServiceSessionId == session.Id && t.Status == TabStatus.Open)
                    .ToListAsync(token);
                // The existing tab is reused only when the session has exactly one open tab, that
                // tab has no card number, and it has no item other than cancelled ones. With zero
                // open tabs, several, a numbered one, or one with live items, a new tab is added
                // instead.
                if (open is [{ CardNumber: null } only] && !await db.OrderItems.AnyAsync(
                        i => i.TabId == only.Id && i.Status != OrderStatus.Cancelled, token))
                {
                    // Before the label is overwritten, the audit captures the old label as the
                    // before value, with the number and session code as the after value.
                    audit.Record("UPDATE", nameof(Tab), only.Id, null,
                        new { only.Label },
                        new { Number = number, Session = session.Code });
                    only.CardNumber = number;
                    // The tab is copied into the session's unit so that the unit-scoped lookups in
                    // FindAsync and RequireFreeAsync can find it.
                    only.RestaurantUnitId = session.RestaurantUnitId;
                    only.Label = label;
                    HandTo(only, customer);
                    sessions.Publish(session, "service_session.tabs_changed");
                    await db.SaveChangesAsync(token);
                    return only.Id;
                }

                // The id comes from Guid.CreateVersion7 on the client, so it is known before
                // saving.
                var tab = new Tab
                {
                    Id = Guid.CreateVersion7(),
                    OrganizationId = session.OrganizationId,
                    ServiceSessionId = session.Id,
                    Label = label,
                    CardNumber = number,
                    RestaurantUnitId = session.RestaurantUnitId,
                    CreatedAt = time.GetUtcNow()
                };
                HandTo(tab, customer);
                db.Tabs.Add(tab);
                sessions.Publish(session, "service_session.tabs_changed");
                audit.Record("CREATE", nameof(Tab), tab.Id, null, null, new { Number = number, Session = session.Code });
                var added = tab.Id;
                await db.SaveChangesAsync(token);
                return added;
            }

            // No session was named. A new session is opened as COUNTER without a table, or as
            // DINE_IN bound to the one given table, and cardNumber puts the number on its tab.
            var (_, opened) = await sessions.OpenInTransactionAsync(
                new OpenSessionRequest(request.TableId is null ? "COUNTER" : "DINE_IN",
                    request.TableId is { } t ? [t] : null, null, null, label),
                token, cardNumber: number);

            // The customer is applied to the tab the new session returned, and SaveChanges
            // persists those fields.
            HandTo(opened, customer);
            var openedId = opened.Id;
            await db.SaveChangesAsync(token);
            return openedId;
        }, ct);

        return await DescribeAsync(tabId, ct);
    }

    /// <summary>
    /// Looks up the open tab with this number in the current unit. The cast to Guid? makes a miss
    /// yield null rather than Guid.Empty, which turns into NotFoundException.
    /// </summary>
    public async Task<ComandaResponse> FindAsync(int number, CancellationToken ct)
    {
        var unitId = tenant.UnitId;
        if (await db.Tabs.AsNoTracking()
                .Where(t => t.RestaurantUnitId == unitId && t.CardNumber == number && t.Status == TabStatus.Open)
                .Select(t => (Guid?)t.Id).FirstOrDefaultAsync(ct) is not { } tabId)
            throw new NotFoundException("comanda_not_in_use", $"A comanda {number} não está em uso.");
        return await DescribeAsync(tabId, ct);
    }

    public Task<IReadOnlyList<ComandaResponse>> ListAsync(CancellationToken ct) => DescribeInUseAsync(ct);

    // The unit's whole range as one glance — occupied numbers carry their comanda, free
    // numbers just exist. The range lives on the unit.
    public async Task<ComandaBoardResponse> BoardAsync(CancellationToken ct)
    {
        // Occupied numbers come from the same description query that ListAsync uses.
        var inUse = await DescribeInUseAsync(ct);
        await using var connection = await dataSource.OpenConnectionAsync(ct);

        // QuerySingleAsync needs exactly one unit row. Either bound may be null.
        var (first, last) = await connection.QuerySingleAsync<(int? First, int? Last)>(
            new CommandDefinition("select comanda_first, comanda_last from restaurant_unit where id = @unitId",
                new { unitId = tenant.UnitId }, cancellationToken: ct));

        var taken = inUse.Select(c => c.Number).ToHashSet();
        // With range 1 to 5 and numbers 2 and 4 in use, free is [1, 3, 5]. If either bound is
        // null, free is empty, and in-use comandas are still returned.
        var free = first is { } a && last is { } b
            ? Enumerable.Range(a, b - a + 1).Where(n => !taken.Contains(n)).ToList()
            : [];

        return new ComandaBoardResponse(first, last, free, inUse);
    }

    // Identifies — or corrects — a comanda's guest, for the tab that carries it.
    public Task<TabResponse> SetCustomerAsync(Guid sessionId, Guid tabId, ComandaCustomerRequest request, CancellationToken ct) =>
        unitOfWork.RunAsync(async token =>
        {
            var customer = Contact(request);
            var session = await sessions.LoadLiveAsync(sessionId, token);
            // The tab must belong to the named live session, otherwise it is reported as not
            // found.
            var tab = await db.Tabs.FirstOrDefaultAsync(t => t.Id == tabId && t.ServiceSessionId == session.Id, token)
                ?? throw NotFoundException.Of("Comanda", tabId);
            if (tab.Status != TabStatus.Open) throw new ConflictException("tab_closed", "A comanda já foi fechada.");

            var before = Masked(tab);
            // A field left null in the request is kept as it is. A supplied field is overwritten
            // with its normalized value.
            if (request.Name is not null) tab.CustomerName = customer.Name;
            if (request.Phone is not null) tab.CustomerPhone = customer.Phone;
            if (request.Document is not null) tab.CustomerDocument = customer.Document;
            audit.Record("UPDATE", nameof(Tab), tab.Id, null, before, Masked(tab));
            sessions.Publish(session, "service_session.tabs_changed");
            return ServiceSessionService.ToResponse(tab);
        }, ct);

    /// <summary>
    /// A null request normalizes as three nulls. Any violation is rethrown as one
    /// RequestValidationException listing each parameter and issue.
    /// </summary>
    private static (string? Name, string? Phone, string? Document) Contact(ComandaCustomerRequest? request)
    {
        var (name, phone, document, violations) = GuestContact.Normalize(request?.Name, request?.Phone, request?.Document);
        if (violations.Count > 0)
            throw new RequestValidationException([.. violations.Select(v => new FieldViolation(v.Param, v.Issue))]);
        return (name, phone, document);
    }

    /// <summary>
    /// All three fields are overwritten together, so a reused tab loses any contact it held before.
    /// </summary>
    private void HandTo(Tab tab, (string? Name, string? Phone, string? Document) customer)
    {
        // Only a guest says so — a comanda nobody identified keeps an empty record.
        if (customer.Name is null && customer.Phone is null && customer.Document is null) return;
        tab.CustomerName = customer.Name;
        tab.CustomerPhone = customer.Phone;
        tab.CustomerDocument = customer.Document;
        audit.Record("UPDATE", nameof(Tab), tab.Id, null, null, Masked(tab));
    }

    /// <summary>
    /// Only masked values reach the audit trail.
    /// </summary>
    private static object Masked(Tab tab) =>
        new { Name = Sensitive.Mask(tab.CustomerName), Phone = Sensitive.Mask(tab.CustomerPhone), Document = Sensitive.Mask(tab.CustomerDocument) };

    /// <summary>
    /// The join to the session supplies its code for the conflict message. The cast to long? lets a
    /// miss come back as null.
    /// </summary>
    private async Task RequireFreeAsync(int number, CancellationToken ct)
    {
        var unitId = tenant.UnitId;
        if (await db.Tabs.AsNoTracking()
                .Where(t => t.RestaurantUnitId == unitId && t.CardNumber == number && t.Status == TabStatus.Open)
                .Join(db.ServiceSessions, t => t.ServiceSessionId, s => s.Id, (t, s) => (long?)s.Code)
                .FirstOrDefaultAsync(ct) is { } code)
            throw new ConflictException("comanda_in_use", $"A comanda {number} já está em uso no atendimento #{code}.");
    }

    /// <summary>
    /// Single throws unless exactly one row matches, and a row appears only when the tab's session
    /// exists.
    /// </summary>
    private async Task<ComandaResponse> DescribeAsync(Guid tabId, CancellationToken ct) =>
        (await DescribeAsync("t.id = @tabId", new { tabId }, ct)).Single();

    // The unit's comandas that are currently in use, each with everything the cross-cutting
    // views ask of it.
    private Task<IReadOnlyList<ComandaResponse>> DescribeInUseAsync(CancellationToken ct) =>
        DescribeAsync("t.restaurant_unit_id = @unitId and t.card_number is not null and t.status = 'OPEN'",
            new { unitId = tenant.UnitId }, ct);

    /// <summary>
    /// The filter is spliced into the SQL text while the values travel as Dapper parameters, so
    /// callers pass fixed filter strings. The left join and grouping give one row per tab. With
    /// items of 1500 DRAFT, 2000 in another status and 500 CANCELLED, ConsumedCents is 2000 and
    /// DraftCents is 1500. A tab with no items gets 0 for both through coalesce.
    /// </summary>
    private async Task<IReadOnlyList<ComandaResponse>> DescribeAsync(string filter, object parameters, CancellationToken ct)
    {
        await using var connection = await dataSource.OpenConnectionAsync(ct);

        var rows = (await connection.QueryAsync<Row>(new CommandDefinition(
            $"""
            select t.card_number as Number, t.id as TabId, t.label as Label, s.id as SessionId, s.code as SessionCode,
                   s.kind as SessionKind, s.status as SessionStatus, s.opened_at as OpenedAt, s.restaurant_unit_id as UnitId,
                   s.organization_id as OrganizationId,
                   coalesce(sum(i.total_price_cents) filter (where i.status not in ('DRAFT', 'CANCELLED')), 0) as ConsumedCents,
                   coalesce(sum(i.total_price_cents) filter (where i.status = 'DRAFT'), 0) as DraftCents
            from tab t
            join service_session s on s.id = t.service_session_id
            left join order_item i on i.tab_id = t.id
            where {filter}
            group by t.id, s.id
            order by t.card_number
            """, parameters, cancellationToken: ct))).ToList();

        foreach (var row in rows)
        {
            // Every row is checked against the caller's organization and unit before anything is
            // returned.
            tenant.RequireSameOrganization(row.OrganizationId);
            tenant.RequireSameUnit(row.UnitId);
        }

        var tabIds = rows.Select(r => r.TabId).ToList();
        // Customer names are read through EF, keyed by tab id.
        var names = await db.Tabs.AsNoTracking().Where(t => tabIds.Contains(t.Id))
            .Select(t => new { t.Id, t.CustomerName })
            .ToDictionaryAsync(t => t.Id, t => t.CustomerName, ct);

        // Only tables that are still attached (released_at null) are listed, in the order they
        // joined. A session with no table maps to an empty list in the lookup.
        var tables = (await connection.QueryAsync<(Guid SessionId, string Label)>(new CommandDefinition(
            """
            select st.service_session_id, coalesce(rt.label, rt.code) from service_session_table st
            join restaurant_table rt on rt.id = st.restaurant_table_id
            where st.service_session_id = any(@sessionIds) and st.released_at is null
            order by st.joined_at
            """, new { sessionIds = rows.Select(r => r.SessionId).Distinct().ToArray() }, cancellationToken: ct)))
            .ToLookup(t => t.SessionId, t => t.Label);

        // OpenedAt is marked as UTC before it is wrapped as a DateTimeOffset. A tab missing from
        // the names dictionary gets a null name.
        return rows.Select(row => new ComandaResponse(
            row.Number.GetValueOrDefault(), row.TabId, row.Label, row.SessionId, row.SessionCode, row.SessionKind,
            row.SessionStatus, [.. tables[row.SessionId]],
            row.ConsumedCents, row.DraftCents,
            new DateTimeOffset(DateTime.SpecifyKind(row.OpenedAt, DateTimeKind.Utc)),
            names.GetValueOrDefault(row.TabId))).ToList();
    }

    /// <summary>
    /// Dapper fills these properties by the column aliases in the description query, so the names
    /// must match those aliases.
    /// </summary>
    private sealed class Row
    {
        public int? Number { get; set; }
        public Guid TabId { get; set; }
        public string Label { get; set; } = "";
        public Guid SessionId { get; set; }
        public long SessionCode { get; set; }
        public string SessionKind { get; set; } = "";
        public string SessionStatus { get; set; } = "";
        public DateTime OpenedAt { get; set; }
        public Guid UnitId { get; set; }
        public Guid OrganizationId { get; set; }
        public long ConsumedCents { get; set; }
        public long DraftCents { get; set; }
    }
}
