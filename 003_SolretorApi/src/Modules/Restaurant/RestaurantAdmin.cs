/*
 * Administers one restaurant unit's floor plan for the current tenant: floors, areas on floors,
 * tables in areas, and production stations. Create and update methods run inside
 * unitOfWork.RunAsync, stamp times from the injected TimeProvider, record an audit entry with
 * before and after values, and scope data to tenant.OrganizationId and tenant.UnitId.
 * DefaultFloorAsync is called by floor listing, floor creation and area create or update, so the
 * unit gets a floor and areas without one are attached to it. Loading by id checks the record's
 * organization and unit against the tenant before any change. Deactivating a floor, area or table
 * is refused while something still depends on it.
 */
using Microsoft.EntityFrameworkCore;
using Solretor.Api.Infrastructure;
using Solretor.Api.Modules.Service;
using Solretor.Api.Shared;
using Solretor.Contracts;
using Solretor.ServiceDefaults;

namespace Solretor.Api.Modules.Restaurant;

/// <summary>CRUD administrativo do salão: ambientes, mesas e centros de produção.</summary>
public sealed class RestaurantAdmin(MesaDbContext db, TenantContext tenant, UnitOfWork unitOfWork, AuditWriter audit, TimeProvider time)
{
    // ----- Floors (Andares) -----

    public async Task<IReadOnlyList<FloorLevelResponse>> FloorsAsync(CancellationToken ct)
    {
        // Runs before the query so even a brand-new unit lists at least one floor, which means
        // this read can also write to the database.
        await DefaultFloorAsync(ct);
        var unitId = tenant.UnitId;
        // AsNoTracking suffices because rows are only projected into responses; order is
        // DisplayOrder, then Name.
        return await db.FloorLevels.AsNoTracking()
            .Where(f => f.RestaurantUnitId == unitId)
            .OrderBy(f => f.DisplayOrder).ThenBy(f => f.Name)
            .Select(f => new FloorLevelResponse(f.Id, f.Name, f.DisplayOrder, f.Active))
            .ToListAsync(ct);
    }

    public Task<FloorLevelResponse> CreateFloorAsync(FloorLevelRequest request, CancellationToken ct) =>
        unitOfWork.RunAsync(async token =>
        {
            // O tenant se cria com um andar "Térreo" de fábrica — todo ambiente lhe pertence.
            await DefaultFloorAsync(token);
            // One timestamp feeds both CreatedAt and UpdatedAt, so a new floor starts with equal
            // values.
            var now = time.GetUtcNow();
            var unitId = tenant.UnitId;
            // An omitted DisplayOrder becomes one past the unit's highest; with floors at 0 and 3
            // the new one gets 4. The (int?) cast lets MaxAsync yield null on no rows, giving -1 +
            // 1 = 0.
            var floor = new FloorLevel
            {
                Id = Guid.CreateVersion7(),
                OrganizationId = tenant.OrganizationId,
                RestaurantUnitId = unitId,
                Name = request.Name.Trim(),
                DisplayOrder = request.DisplayOrder
                    ?? (await db.FloorLevels.Where(f => f.RestaurantUnitId == unitId).MaxAsync(f => (int?)f.DisplayOrder, token) ?? -1) + 1,
                Active = request.Active ?? true,
                CreatedAt = now,
                UpdatedAt = now
            };
            db.FloorLevels.Add(floor);
            audit.Record("CREATE", "FloorLevel", floor.Id, null, null, new { floor.Name });
            await db.SaveChangesAsync(token);
            return new FloorLevelResponse(floor.Id, floor.Name, floor.DisplayOrder, floor.Active);
        }, ct);

    public Task<FloorLevelResponse> UpdateFloorAsync(Guid floorId, FloorLevelRequest request, CancellationToken ct) =>
        unitOfWork.RunAsync(async token =>
        {
            var floor = await LoadFloorAsync(floorId, token);
            // Snapshot taken before any mutation so the audit entry can show old values.
            var before = new { floor.Name, floor.DisplayOrder, floor.Active };
            // Desativar o andar faz seus ambientes sumirem do mapa — quem ainda os usa precisa mudá-los de andar antes.
            if (request.Active == false && floor.Active
                && await db.Areas.AnyAsync(a => a.FloorLevelId == floor.Id && a.Active, token))
            {
                // Only checked on an active-to-inactive transition; an already inactive floor, or
                // Active left null, skips the query.
                throw new BusinessRuleException("floor_in_use",
                    $"O andar {floor.Name} tem ambientes ativos. Mude-os de andar ou desative-os antes.");
            }
            // Name is always replaced, while null DisplayOrder or Active keep the floor's current
            // values.
            floor.Name = request.Name.Trim();
            floor.DisplayOrder = request.DisplayOrder ?? floor.DisplayOrder;
            floor.Active = request.Active ?? floor.Active;
            floor.UpdatedAt = time.GetUtcNow();
            audit.Record("UPDATE", "FloorLevel", floor.Id, null, before, new { floor.Name, floor.DisplayOrder, floor.Active });
            return new FloorLevelResponse(floor.Id, floor.Name, floor.DisplayOrder, floor.Active);
        }, ct);

    /// <summary>Retorna o primeiro andar do tenant, criando o "Térreo" em tenants que ainda não tinham nenhum.</summary>
    public async Task<FloorLevel> DefaultFloorAsync(CancellationToken ct)
    {
        var unitId = tenant.UnitId;
        // The check and the raw insert are separate statements; ON CONFLICT DO NOTHING turns a
        // conflicting insert into a no-op instead of an error. Columns not listed in the INSERT
        // take whatever the database supplies.
        if (!await db.FloorLevels.AnyAsync(f => f.RestaurantUnitId == unitId, ct))
        {
            await db.Database.ExecuteSqlInterpolatedAsync($"""
                INSERT INTO floor_level (id, organization_id, restaurant_unit_id, name, display_order)
                VALUES ({Guid.CreateVersion7()}, {tenant.OrganizationId}, {unitId}, {"Térreo"}, 0)
                ON CONFLICT DO NOTHING
                """, ct);
        }
        // Descending on Active puts active floors first, then lowest DisplayOrder, then Name; with
        // inactive "A" at 0 and active "B" at 2, "B" is chosen.
        var first = await db.FloorLevels.Where(f => f.RestaurantUnitId == unitId)
            .OrderByDescending(f => f.Active).ThenBy(f => f.DisplayOrder).ThenBy(f => f.Name).FirstAsync(ct);
        // Ambientes ainda sem andar passam a pertencer ao primeiro andar da unidade.
        await db.Database.ExecuteSqlInterpolatedAsync(
            $"UPDATE area SET floor_level_id = {first.Id} WHERE restaurant_unit_id = {unitId} AND floor_level_id IS NULL", ct);
        // The UPDATE runs on every call and goes straight to the database, so Area entities
        // already tracked by this context do not see the new FloorLevelId.
        return first;
    }

    private async Task<FloorLevel> LoadFloorAsync(Guid floorId, CancellationToken ct)
    {
        // A missing id throws not-found; the two tenant checks then reject floors belonging to
        // another organization or unit.
        var floor = await db.FloorLevels.FirstOrDefaultAsync(f => f.Id == floorId, ct)
            ?? throw NotFoundException.Of("Andar", floorId);
        tenant.RequireSameOrganization(floor.OrganizationId);
        tenant.RequireSameUnit(floor.RestaurantUnitId);
        return floor;
    }

    // ----- Areas -----

    public async Task<IReadOnlyList<AreaResponse>> AreasAsync(CancellationToken ct)
    {
        // No DefaultFloorAsync call here, so an area not yet assigned can come back with a null
        // FloorLevelId.
        var unitId = tenant.UnitId;
        return await db.Areas.AsNoTracking()
            .Where(a => a.RestaurantUnitId == unitId)
            .OrderBy(a => a.DisplayOrder).ThenBy(a => a.Name)
            .Select(a => new AreaResponse(a.Id, a.Name, a.DisplayOrder, a.Active, a.FloorLevelId))
            .ToListAsync(ct);
    }

    public Task<AreaResponse> CreateAreaAsync(AreaRequest request, CancellationToken ct) =>
        unitOfWork.RunAsync(async token =>
        {
            var now = time.GetUtcNow();
            var area = new Area
            {
                Id = Guid.CreateVersion7(),
                OrganizationId = tenant.OrganizationId,
                RestaurantUnitId = tenant.UnitId,
                CreatedAt = now,
                UpdatedAt = now
            };
            // A supplied FloorLevelId goes through LoadFloorAsync, so another unit's floor is
            // rejected; an inactive floor is accepted since only ownership is checked.
            Apply(area, request);
            // Ambiente sem andar informado cai no andar padrão do estabelecimento.
            area.FloorLevelId = request.FloorLevelId is { } floorId
                ? (await LoadFloorAsync(floorId, token)).Id
                : (await DefaultFloorAsync(token)).Id;
            db.Areas.Add(area);
            audit.Record("CREATE", "Area", area.Id, null, null, new { area.Name, area.FloorLevelId });
            await db.SaveChangesAsync(token);
            return new AreaResponse(area.Id, area.Name, area.DisplayOrder, area.Active, area.FloorLevelId);
        }, ct);

    public Task<AreaResponse> UpdateAreaAsync(Guid areaId, AreaRequest request, CancellationToken ct) =>
        unitOfWork.RunAsync(async token =>
        {
            var area = await LoadAreaAsync(areaId, token);
            var before = new { area.Name, area.Active, area.FloorLevelId };
            // Ambiente que tem mesa em atendimento não pode ser desativado.
            if (request.Active == false && area.Active)
            {
                // Includes inactive tables of the area; any of them with an unreleased session
                // blocks the deactivation.
                var tableIds = await db.RestaurantTables
                    .Where(t => t.AreaId == area.Id)
                    .Select(t => t.Id)
                    .ToListAsync(token);
                if (await AnyLiveTableAsync(tableIds, token))
                {
                    throw new BusinessRuleException("area_in_service",
                        $"O ambiente {area.Name} tem mesas em atendimento e não pode ser desativado agora.");
                }
            }
            // Apply sets an omitted DisplayOrder to 0 and an omitted Active to true instead of
            // keeping current values.
            Apply(area, request);
            // An explicit floor replaces the current one; otherwise the existing floor is kept and
            // the default is used only when it is null.
            if (request.FloorLevelId is { } floorId)
                area.FloorLevelId = (await LoadFloorAsync(floorId, token)).Id;
            else
                area.FloorLevelId ??= (await DefaultFloorAsync(token)).Id;
            area.UpdatedAt = time.GetUtcNow();
            audit.Record("UPDATE", "Area", area.Id, null, before, new { area.Name, area.Active, area.FloorLevelId });
            return new AreaResponse(area.Id, area.Name, area.DisplayOrder, area.Active, area.FloorLevelId);
        }, ct);

    /// <summary>
    /// Shared by area create and update, so both apply the same defaults and trimming.
    /// </summary>
    private static void Apply(Area area, AreaRequest request)
    {
        area.Name = request.Name.Trim();
        area.DisplayOrder = request.DisplayOrder ?? 0;
        area.Active = request.Active ?? true;
    }

    public async Task<Area> LoadAreaAsync(Guid areaId, CancellationToken ct)
    {
        // Same lookup and tenant checks as LoadFloorAsync; public, so other callers get the same
        // ownership guarantees.
        var area = await db.Areas.FirstOrDefaultAsync(a => a.Id == areaId, ct) ?? throw NotFoundException.Of("Ambiente", areaId);
        tenant.RequireSameOrganization(area.OrganizationId);
        tenant.RequireSameUnit(area.RestaurantUnitId);
        return area;
    }

    // ----- Tables -----

    public Task<TableResponse> CreateTableAsync(TableRequest request, CancellationToken ct) =>
        unitOfWork.RunAsync(async token =>
        {
            // AreaId is required in practice: a null value makes .Value throw before anything is
            // created.
            var area = await LoadAreaAsync(request.AreaId!.Value, token);
            var now = time.GetUtcNow();
            var table = new RestaurantTable
            {
                Id = Guid.CreateVersion7(),
                OrganizationId = tenant.OrganizationId,
                RestaurantUnitId = tenant.UnitId,
                AreaId = area.Id,
                CreatedAt = now,
                UpdatedAt = now
            };
            Apply(table, request);
            db.RestaurantTables.Add(table);
            audit.Record("CREATE", "RestaurantTable", table.Id, null, null, new { table.Code });
            await db.SaveChangesAsync(token);
            return ToResponse(table);
        }, ct);

    public Task<TableResponse> UpdateTableAsync(Guid tableId, TableRequest request, CancellationToken ct) =>
        unitOfWork.RunAsync(async token =>
        {
            var table = await db.RestaurantTables.FirstOrDefaultAsync(t => t.Id == tableId, token)
                ?? throw NotFoundException.Of("Mesa", tableId);
            tenant.RequireSameOrganization(table.OrganizationId);
            tenant.RequireSameUnit(table.RestaurantUnitId);
            // Loading the requested area lets a table move to another area, but only one in the
            // same unit.
            var area = await LoadAreaAsync(request.AreaId!.Value, token);
            var before = new { table.Code, table.Label, table.Active };
            // Mesa desativada com atendimento vivo some do salão sem fechar a venda.
            if (request.Active == false && await AnyLiveTableAsync([table.Id], token))
                throw new BusinessRuleException("table_in_service", $"A mesa {table.Label} está em atendimento e não pode ser desativada agora.");
            // Unlike areas, the live-session check above runs whenever Active is false, even if
            // the table is already inactive.
            table.AreaId = area.Id;
            Apply(table, request);
            table.UpdatedAt = time.GetUtcNow();
            audit.Record("UPDATE", "RestaurantTable", table.Id, null, before, new { table.Code, table.Label, table.Active });
            return ToResponse(table);
        }, ct);

    private static void Apply(RestaurantTable table, TableRequest request)
    {
        table.Code = request.Code.Trim();
        // Label falls back to the trimmed Code; Code " 12 " with a blank Label stores "12" for
        // both.
        table.Label = string.IsNullOrWhiteSpace(request.Label) ? table.Code : request.Label.Trim();
        // Omitted seat count defaults to 4; DisplayOrder to 0 and Active to true.
        table.Seats = request.Seats ?? 4;
        table.DisplayOrder = request.DisplayOrder ?? 0;
        table.Active = request.Active ?? true;
    }

    private static TableResponse ToResponse(RestaurantTable t) => new(t.Id, t.AreaId, t.Code, t.Label, t.Seats, t.DisplayOrder, t.Active);

    /// <summary>
    /// A table is in service when any session link for it has ReleasedAt null; Contains becomes a
    /// SQL IN list, and an empty list yields false.
    /// </summary>
    private Task<bool> AnyLiveTableAsync(IReadOnlyCollection<Guid> tableIds, CancellationToken ct) =>
        db.ServiceSessionTables.AnyAsync(l => tableIds.Contains(l.RestaurantTableId) && l.ReleasedAt == null, ct);

    // ----- Production stations -----

    public Task<ProductionStationResponse> CreateStationAsync(ProductionStationRequest request, CancellationToken ct) =>
        unitOfWork.RunAsync(async token =>
        {
            // Code and Name are trimmed, but no uniqueness check on Code is made here.
            var now = time.GetUtcNow();
            var station = new ProductionStation
            {
                Id = Guid.CreateVersion7(),
                OrganizationId = tenant.OrganizationId,
                RestaurantUnitId = tenant.UnitId,
                Code = request.Code.Trim(),
                Name = request.Name.Trim(),
                DisplayOrder = request.DisplayOrder ?? 0,
                Active = request.Active ?? true,
                CreatedAt = now,
                UpdatedAt = now
            };
            db.ProductionStations.Add(station);
            audit.Record("CREATE", "ProductionStation", station.Id, null, null, new { station.Code });
            await db.SaveChangesAsync(token);
            return new ProductionStationResponse(station.Id, station.Code, station.Name, station.DisplayOrder, station.Active);
        }, ct);
}
