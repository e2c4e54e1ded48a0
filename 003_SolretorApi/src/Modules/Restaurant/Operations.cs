/*
 * Builds the floor view for the current tenant's restaurant unit. RestaurantQueries reads tables,
 * production stations and a per-table map. RestaurantCommands changes a table and then re-reads
 * its map entry. The map runs several raw SQL queries on the DbContext's connection and folds
 * their results into one status per table. Every read filters by the tenant's unit id. Release
 * first loads the table through organization and unit checks, changes it inside the unit of work,
 * and queries the map only after that.
 */
using System.Data;
using System.Linq;
using System.Runtime.CompilerServices;
using Dapper;
using Solretor.Api.Infrastructure;
using Solretor.Api.Shared;
using Solretor.Contracts;
using Solretor.ServiceDefaults;
using Microsoft.EntityFrameworkCore;
using Npgsql;

namespace Solretor.Api.Modules.Restaurant;

public sealed class RestaurantQueries(MesaDbContext db, TenantContext tenant, TimeProvider time)
{
    private MesaDbContext _db = db;
    private TenantContext _tenant = tenant;
    private TimeProvider _time = time;

    public async Task<IReadOnlyList<TableMapEntry>> TableMapAsync(Guid? onlyTableId, CancellationToken ct)
    {
        var unitId = _tenant.UnitId;
        var connection = _db.Database.GetDbConnection();
        // Reads the unit's production SLA in minutes. It falls back to 12 when the unit row is
        // missing or its column is null.
        var sla = await connection.ExecuteScalarAsync<int?>(new CommandDefinition(
            "select production_sla_minutes from restaurant_unit where id = @unitId",
            new { unitId },
            cancellationToken: ct)) ?? 12;
        // Gives one row per table. The left joins attach only session links whose released_at is
        // null, so a table without a live session gets null session columns. A null onlyTableId
        // returns every table in the unit.
        var rows = (await connection.QueryAsync<MapRow>(new CommandDefinition(
            """
            select t.id, t.code, t.label, t.area_id as AreaId, a.name as AreaName, t.seats, t.display_order as DisplayOrder,
                   t.active, t.section, t.pos_x is not null as Placed, t.cleaning_since as CleaningSince,
                   t.cleaning_session_id as CleaningSessionId, l.joined_at as JoinedAt, s.id as SessionId, s.code as SessionCode,
                   s.status as SessionStatus, s.guest_count as GuestCount
            from restaurant_table t
            join area a on a.id = t.area_id
            left join service_session_table l on l.restaurant_table_id = t.id and l.released_at is null
            left join service_session s on s.id = l.service_session_id
            where t.restaurant_unit_id = @unitId and (@onlyTableId::uuid is null or t.id = @onlyTableId)
            order by t.display_order, t.code
            """, new { unitId, onlyTableId }, cancellationToken: ct))).ToList();
        var sessionIds = rows.Where(r => r.SessionId is not null).Select(r => r.SessionId!.Value).Distinct().ToArray();
        // Sums item prices per open session, leaving out cancelled and draft items. Sessions with
        // no counted items are absent from the dictionary, so GetValueOrDefault later yields 0 for
        // them.
        var sentTotals = (await connection.QueryAsync<(Guid SessionId, long Total)>(new CommandDefinition(
            """
            select o.service_session_id, coalesce(sum(i.total_price_cents), 0)::bigint
            from order_item i join customer_order o on o.id = i.order_id
            where o.service_session_id = any(@sessionIds) and i.status not in ('CANCELLED', 'DRAFT')
            group by o.service_session_id
            """, new { sessionIds }, cancellationToken: ct)))
            .ToDictionary(r => r.SessionId, r => r.Total);
        // With sla 12 and a current time of 10:30, since is 10:18. Pending or in-preparation
        // tickets created before 10:18 mark their session late. This set covers the whole unit,
        // even when onlyTableId is given.
        var since = _time.GetUtcNow().AddMinutes(-sla);
        var late = (await connection.QueryAsync<Guid>(new CommandDefinition(
            """
            select distinct o.service_session_id
            from production_ticket t join customer_order o on o.id = t.order_id
            where t.restaurant_unit_id = @unitId and t.status in ('PENDING', 'IN_PREPARATION') and t.created_at < @since
            """, new { unitId, since }, cancellationToken: ct))).ToHashSet();
        var cleaningIds = rows.Where(r => r.CleaningSessionId is not null).Select(r => r.CleaningSessionId!.Value).Distinct().ToArray();
        // Looks up bill totals for the sessions that tables are still being cleaned after. A
        // cleaning table whose session has no bill shows a null total.
        var closedBills = (await connection.QueryAsync<(Guid SessionId, long Total)>(new CommandDefinition(
            "select service_session_id, total_cents from bill where service_session_id = any(@cleaningIds)", new { cleaningIds }, cancellationToken: ct)))
            .ToDictionary(r => r.SessionId, r => r.Total);
        return rows.Select(row => {
            string status;
            long? sessionTotal = null;
            // Status precedence is inactive, then occupied, then cleaning, then free. An inactive
            // table with an open session still shows INACTIVE with a null total, but its session
            // fields are still passed through.
            if (!row.Active) status = "INACTIVE";
            else if (row.SessionId is { } sessionId) { status = "OCCUPIED"; sessionTotal = sentTotals.GetValueOrDefault(sessionId); }
            else if (row.CleaningSince is not null) { status = "CLEANING"; sessionTotal = row.CleaningSessionId is { } id && closedBills.TryGetValue(id, out var bill) ? bill : null; }
            else status = "FREE";
            // The late flag is set only for a table with an open session. The cleaning-since time
            // is reported only when the table has no session.
            return new TableMapEntry(
                row.Id, row.Code, row.Label, row.AreaId, row.AreaName, row.Seats, row.DisplayOrder, row.Active, status,
                row.SessionId, row.SessionCode, row.SessionStatus, row.GuestCount, Utc(row.JoinedAt), sessionTotal,
                row.SessionId is { } openSessionId && late.Contains(openSessionId), row.SessionId is null ? Utc(row.CleaningSince) : null,
                row.Section, row.Placed);
        }).ToList();
    }

    /// <summary>
    /// Stamps the value as UTC without converting it, so the clock digits read from the database
    /// are kept as they are.
    /// </summary>
    private static DateTimeOffset? Utc(DateTime? value) => value is { } local
        ? new DateTimeOffset(DateTime.SpecifyKind(local, DateTimeKind.Utc), TimeSpan.Zero) : null;

    /// <summary>
    /// Tracking is off, and the order matches the map: display order first, then code.
    /// </summary>
    public async Task<IReadOnlyList<TableResponse>> TablesAsync(CancellationToken ct)
    {
        var unitId = _tenant.UnitId;
        var tables = await _db.RestaurantTables.AsNoTracking().Where(t => t.RestaurantUnitId == unitId).OrderBy(t => t.DisplayOrder).ThenBy(t => t.Code)
            .Select(t => new TableResponse(t.Id, t.AreaId, t.Code, t.Label, t.Seats, t.DisplayOrder, t.Active)).ToListAsync(ct);
        return tables;
    }

    public async Task<IReadOnlyList<ProductionStationResponse>> StationsAsync(CancellationToken ct)
    {
        var unitId = _tenant.UnitId;
        return await _db.ProductionStations.AsNoTracking().Where(s => s.RestaurantUnitId == unitId).OrderBy(s => s.DisplayOrder).ThenBy(s => s.Code)
            .Select(s => new ProductionStationResponse(s.Id, s.Code, s.Name, s.DisplayOrder, s.Active)).ToListAsync(ct);
    }

    /// <summary>
    /// Dapper target whose property names match the SQL column aliases. Placed is true when pos_x
    /// is set.
    /// </summary>
    private sealed class MapRow
    {
        public Guid Id { get; set; }
        public string Code { get; set; } = "";
        public string Label { get; set; } = "";
        public Guid AreaId { get; set; }
        public string? AreaName { get; set; }
        public int Seats { get; set; }
        public int DisplayOrder { get; set; }
        public bool Active { get; set; }
        public string? Section { get; set; }
        public bool Placed { get; set; }
        public DateTime? CleaningSince { get; set; }
        public Guid? CleaningSessionId { get; set; }
        public DateTime? JoinedAt { get; set; }
        public Guid? SessionId { get; set; }
        public long? SessionCode { get; set; }
        public string? SessionStatus { get; set; }
        public int? GuestCount { get; set; }
    }
}

public sealed class RestaurantCommands(MesaDbContext db, TenantContext tenant, UnitOfWork unitOfWork, RestaurantQueries queries, TimeProvider time)
{
    private MesaDbContext _db = db;
    private TenantContext _tenant = tenant;
    private UnitOfWork _unitOfWork = unitOfWork;
    private RestaurantQueries _queries = queries;
    private TimeProvider _time = time;

    public async Task<TableMapEntry> ReleaseTableAsync(Guid tableId, CancellationToken ct)
    {
        // The map is re-read only after RunAsync completes, so the returned entry is built from a
        // fresh query rather than from the modified entity.
        await _unitOfWork.RunAsync(async token =>
        {
            var table = await LoadTableAsync(tableId, token);
            // Only a table in cleaning can be released. Any other table raises a conflict with
            // code table_not_cleaning.
            if (table.CleaningSince is null) throw new ConflictException("table_not_cleaning", "A mesa não está em limpeza.");
            table.ClearCleaning();
            table.UpdatedAt = _time.GetUtcNow();
            return true;
        }, ct);
        var rows = await _queries.TableMapAsync(tableId, ct);
        // Filtering on tableId leaves exactly this table. Single throws if no row, or more than
        // one row, comes back.
        return rows.Single();
    }

    public async Task<RestaurantTable> LoadTableAsync(Guid tableId, CancellationToken ct)
    {
        // The lookup by id has no unit filter, so the tenant checks below reject tables that
        // belong to another organization or unit. The entity is returned tracked, so the caller's
        // edits can be persisted.
        var table = await _db.RestaurantTables.FirstOrDefaultAsync(t => t.Id == tableId, ct) ?? throw NotFoundException.Of("Mesa", tableId);
        _tenant.RequireSameOrganization(table.OrganizationId);
        _tenant.RequireSameUnit(table.RestaurantUnitId);
        return table;
    }
}
