using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Solretor.Api.Infrastructure;
using Solretor.Api.Modules.Service;
using Solretor.Api.Shared;
using Solretor.Contracts;
using Solretor.ServiceDefaults;

namespace Solretor.Api.Modules.Restaurant;

/// <summary>
/// A planta do ambiente. Cada unidade tem no máximo uma, com dois planos em JSON: o publicado, que o
/// salão mostra, e um rascunho que só muda nele. O professor alinha a mesa derivada da planta pelo
/// Admin (ADR-0022), fora de qualquer sessão. Nada aqui grava em <c>sales</c>.
/// </summary>
public sealed class FloorPlanService
{
    /// <summary>
    /// This name is shared by the audit entry and the outbox event.
    /// </summary>
    public const string Aggregate = "FloorPlan";

    /// <summary>Folga, em pontos, entre mesas na mesma faixa de altura para dividir a leitura em linhas.</summary>
    public const int RowTolerance = 40;

    /// <summary>
    /// These comparisons are ordinal, so shape and kind names are case-sensitive.
    /// </summary>
    private static readonly HashSet<string> Shapes = new(StringComparer.Ordinal) { "SQUARE", "RECTANGLE", "ROUND", "COUNTER" };
    private static readonly HashSet<string> Kinds = new(StringComparer.Ordinal) { "WALL", "DOOR", "BAR", "WAITER_STATION", "REGION" };

    private readonly MesaDbContext db;
    private readonly TenantContext tenant;
    private readonly UnitOfWork unitOfWork;
    private readonly AuditWriter audit;
    private readonly OutboxWriter outbox;
    private readonly RestaurantAdmin admin;
    private readonly TimeProvider time;

    public FloorPlanService(
        MesaDbContext db,
        TenantContext tenant,
        UnitOfWork unitOfWork,
        AuditWriter audit,
        OutboxWriter outbox,
        RestaurantAdmin admin,
        TimeProvider time)
    {
        this.db = db;
        this.tenant = tenant;
        this.unitOfWork = unitOfWork;
        this.audit = audit;
        this.outbox = outbox;
        this.admin = admin;
        this.time = time;
    }

    public async Task<FloorPlanResponse> CurrentAsync(CancellationToken ct)
    {
        var unitId = tenant.UnitId;
        var plan = await db.FloorPlans.AsNoTracking().FirstOrDefaultAsync(p => p.RestaurantUnitId == unitId, ct);

        // O rascunho congela o que existia ao salvá-lo; a mesa criada depois dele não apareceria na
        // planta e, pior, ficaria de fora de qualquer nova publicação. Ela entra no rascunho, no fim
        // da lista, para o professor poder encaixá-la.
        if (plan?.Draft is { } json)
        {
            var draft = await WithTablesCreatedSinceAsync(Read<FloorPlanDocument>(json), plan, ct);
            return await ResponseAsync(draft, plan, ct);
        }

        return await ResponseAsync(await PublishedAsync(plan, ct), plan, ct);
    }

    /// <summary>
    /// A planta publicada com os andares e ambientes que o Admin mantém, para o gestor escolher o
    /// ambiente e a planta na mesma tela.
    /// </summary>
    public async Task<FloorLayoutResponse> LayoutAsync(CancellationToken ct)
    {
        var unitId = tenant.UnitId;
        var floors = await admin.FloorsAsync(ct);
        var areas = await admin.AreasAsync(ct);
        var plan = await db.FloorPlans.AsNoTracking().FirstOrDefaultAsync(p => p.RestaurantUnitId == unitId, ct);
        var published = await PublishedAsync(plan, ct);

        return new FloorLayoutResponse(floors, areas, published.Tables, published.Structures, plan?.PublishedAt);
    }

    /// <summary>
    /// Salva o rascunho. O documento vai inteiro e só entra depois de validado: mesa de outra unidade,
    /// ambiente que não é desta unidade e código repetido não chegam a ser gravados.
    /// </summary>
    public Task<FloorPlanResponse> SaveDraftAsync(FloorPlanDocument document, CancellationToken ct)
        => unitOfWork.RunAsync(async token =>
        {
            await ValidateAsync(document, token);

            var plan = await LoadOrCreateAsync(token);
            // The draft is stored normalised, so later reads and publishes see the trimmed codes.
            plan.Draft = MesaJson.Serialize(Normalized(document));
            plan.DraftSavedAt = time.GetUtcNow();
            plan.DraftSavedByUserId = tenant.UserId;

            await db.SaveChangesAsync(token);
            return await ResponseAsync(Normalized(document), plan, token);
        }, ct);

    public Task<FloorPlanResponse> DiscardDraftAsync(CancellationToken ct) => unitOfWork.RunAsync(async token =>
    {
        var unitId = tenant.UnitId;
        var plan = await db.FloorPlans.FirstOrDefaultAsync(p => p.RestaurantUnitId == unitId, token);
        if (plan is not null)
        {
            DiscardDraft(plan);
            await db.SaveChangesAsync(token);
        }

        // With no plan row, the response falls back to the active tables with no structures.
        return await ResponseAsync(await PublishedAsync(plan, token), plan, token);
    }, ct);

    /// <summary>
    /// Substitui a planta publicada e alinha a mesa derivada de cada elemento (ADR-0022). A mesa que
    /// sai da planta é desativada; se ela estiver em atendimento, a publicação inteira é recusada.
    /// </summary>
    public Task<FloorPlanResponse> PublishAsync(FloorPlanDocument document, CancellationToken ct)
        => unitOfWork.RunAsync(async token =>
        {
            await ValidateAsync(document, token);
            document = Normalized(document);

            var unitId = tenant.UnitId;
            var now = time.GetUtcNow();
            var plan = await LoadOrCreateAsync(token);

            // Uma mesa desta unidade que fica fora da planta continua com o seu código; reaproveitá-lo
            // na planta colidiria com ela. A checagem resolve o pedido com um erro legível.
            var tables = await db.RestaurantTables.Where(t => t.RestaurantUnitId == unitId).ToDictionaryAsync(t => t.Id, token);
            // Tables listed in the document are kept, and every other table of the unit leaves the
            // plan.
            var kept = document.Tables.Where(e => e.TableId is not null).Select(e => e.TableId!.Value).ToHashSet();
            var codes = document.Tables.Select(e => e.Code).ToHashSet(StringComparer.Ordinal);

            // The check runs against the normalised codes and stops at the first collision. It
            // includes inactive tables, because they keep their codes.
            foreach (var table in tables.Values.Where(t => !kept.Contains(t.Id) && codes.Contains(t.Code)))
            {
                throw new BusinessRuleException(
                    "table_code_taken",
                    $"O código {table.Code} já pertence a outra mesa, que está fora da planta.");
            }

            // The lookup covers every table of the unit, active or not. Only tables leaving the
            // plan are checked against it below.
            var inService = await LiveTableIdsAsync(tables.Keys, token);
            var deactivated = 0;
            // Inactive tables outside the plan are left untouched, so they are not counted as
            // deactivated. The first table in service aborts the whole publish, and because the
            // transaction is discarded, the earlier changes in this loop are discarded too.
            foreach (var table in tables.Values.Where(t => t.Active && !kept.Contains(t.Id)))
            {
                if (inService.Contains(table.Id))
                {
                    throw new BusinessRuleException(
                        "table_in_service",
                        $"A mesa {table.Label} está em atendimento e não pode sair da planta.");
                }

                table.Active = false;
                table.UpdatedAt = now;
                deactivated++;
            }

            // A mesa que muda de código passa antes por um código provisório e é gravada, para que
            // duas mesas possam trocar de código entre si sem colidir no meio da troca.
            var renumbered = false;
            foreach (var entry in document.Tables)
            {
                if (entry.TableId is { } tableId && tables.TryGetValue(tableId, out var moving) && moving.Code != entry.Code)
                {
                    // The provisional code is "~" plus the table's id, so it is unique for each
                    // table. For example, when tables A and B swap codes 1 and 2, both first
                    // become "~id" and are saved. Apply then gives them their new codes in the
                    // final save, so at no point do two tables hold the same code.
                    moving.Code = $"~{moving.Id}";
                    renumbered = true;
                }
            }

            if (renumbered)
            {
                // This flush has to happen before Apply runs. If the provisional codes and the
                // final codes went out in the same save, the swap could still meet a moment where
                // two tables share a code.
                await db.SaveChangesAsync(token);
            }

            var created = 0;
            var byArea = new Dictionary<Guid, List<RestaurantTable>>();
            foreach (var entry in document.Tables)
            {
                RestaurantTable table;
                if (entry.TableId is { } existingId)
                {
                    // This lookup cannot miss. ValidateAsync already rejected ids that are unknown
                    // or belong to another unit, and this dictionary holds every table of the
                    // unit.
                    table = tables[existingId];
                }
                else
                {
                    table = new RestaurantTable { Id = Guid.CreateVersion7(), OrganizationId = tenant.OrganizationId, RestaurantUnitId = unitId, CreatedAt = now };
                    db.RestaurantTables.Add(table);
                    created++;
                }

                Apply(table, entry, now);

                // Grouping happens after Apply, so a table that moved to another area is ordered
                // within its new area.
                if (!byArea.TryGetValue(table.AreaId, out var group))
                {
                    byArea[table.AreaId] = group = [];
                }

                group.Add(table);
            }

            // A ordem que o salão e o Admin leem. Os códigos ficam para o que não tem posição: eles
            // continuam servindo ao número da operação, mas não decidem mais onde cada mesa se lê.
            foreach (var group in byArea.Values)
            {
                var order = ReadingOrder(group);
                for (var i = 0; i < order.Count; i++)
                {
                    // Numbering restarts at 1 in each area.
                    order[i].DisplayOrder = i + 1;
                }
            }

            plan.Structures = MesaJson.Serialize(document.Structures);
            // Publishing always clears the draft, so the next read shows the published plan.
            DiscardDraft(plan);
            plan.PublishedAt = now;
            plan.PublishedByUserId = tenant.UserId;

            audit.Record("UPDATE", Aggregate, plan.Id, null, null, new
            {
                Tables = document.Tables.Count,
                Structures = document.Structures.Count,
                TablesCreated = created,
                TablesDeactivated = deactivated
            });

            outbox.Record(plan.OrganizationId, plan.RestaurantUnitId, Aggregate, plan.Id, "floor_plan.published", new { plan.Id });

            // This one save commits the deactivations, the final codes, the new tables, the plan,
            // the audit entry and the outbox event together.
            await db.SaveChangesAsync(token);
            return await ResponseAsync(await PublishedAsync(plan, token), plan, token);
        }, ct);

    /// <summary>
    /// A ordem de leitura: linhas de cima para baixo, cada linha da esquerda para a direita. Compara o
    /// centro vertical — o que casa uma mesa alta de uma baixa na mesma faixa —, com a folga de
    /// <see cref="RowTolerance"/>.
    /// </summary>
    public static List<RestaurantTable> ReadingOrder(IEnumerable<RestaurantTable> tables)
    {
        var all = tables.ToList();
        // This relies on X and Y being present together, which ValidateAsync enforces before
        // publishing. Tables without PosX skip row grouping and go to the end.
        var positioned = all.Where(t => t.PosX is not null).OrderBy(CentreY).ToList();

        var ordered = new List<RestaurantTable>();
        var row = new List<RestaurantTable>();
        var rowTop = 0;

        foreach (var table in positioned)
        {
            // A row is measured from the centre of its first table, not from the previous one. For
            // example, centres of 100, 130 and 150 give two rows: 130 is within 40 of 100, but 150
            // is 50 away, so it starts a new row.
            if (row.Count > 0 && CentreY(table) - rowTop > RowTolerance)
            {
                ordered.AddRange(row.OrderBy(t => t.PosX));
                row.Clear();
            }

            if (row.Count == 0)
            {
                rowTop = CentreY(table);
            }

            row.Add(table);
        }

        ordered.AddRange(row.OrderBy(t => t.PosX));

        // Sem posição, depois das posicionadas, pela ordem de exibição e pelo código.
        ordered.AddRange(all.Where(t => t.PosX is null).OrderBy(t => t.DisplayOrder).ThenBy(t => t.Code, StringComparer.Ordinal));
        return ordered;
    }

    /// <summary>
    /// A missing Height counts as 0, and the division is by integers. For example, PosY 100 with
    /// Height 65 gives a centre of 132. PosY must be set whenever PosX is, because only tables with
    /// PosX get here.
    /// </summary>
    private static int CentreY(RestaurantTable table) => table.PosY!.Value + table.Height.GetValueOrDefault() / 2;

    private static void Apply(RestaurantTable table, TableElement element, DateTimeOffset now)
    {
        table.AreaId = element.AreaId!.Value;
        table.Code = element.Code;
        table.Label = element.Label;
        table.Seats = element.Seats!.Value;
        table.Shape = element.Shape;
        table.PosX = element.X;
        table.PosY = element.Y;
        table.Width = element.Width;
        table.Height = element.Height;
        table.Rotation = element.Rotation!.Value;
        table.Section = element.Section;
        table.Active = true;
        table.UpdatedAt = now;
    }

    private static FloorPlanDocument Normalized(FloorPlanDocument document)
        => new(
            document.Tables.Select(e => e with { Code = e.Code.Trim(), Label = e.Label.Trim(), Section = string.IsNullOrWhiteSpace(e.Section) ? null : e.Section.Trim() }).ToList(),
            document.Structures.ToList());

    /// <summary>
    /// Recusa a planta que não pode representar: forma desconhecida, ambiente que não é desta unidade,
    /// mesa repetida ou mesa de outra unidade. Mesa parcialmente posicionada também não passa — a
    /// derivação não tem como decidir o que fazer com um y sem x.
    /// </summary>
    private async Task ValidateAsync(FloorPlanDocument document, CancellationToken ct)
    {
        var unitId = tenant.UnitId;

        var areas = await db.Areas.AsNoTracking().Where(a => a.RestaurantUnitId == unitId).Select(a => a.Id).ToListAsync(ct);
        var areaSet = areas.ToHashSet();

        // Tables are loaded without a unit filter, so an id from another unit is found and refused
        // by the tenant checks instead of being reported as not found.
        var referenced = document.Tables.Where(e => e.TableId is not null).Select(e => e.TableId!.Value).Distinct().ToList();
        var tables = await db.RestaurantTables.AsNoTracking().Where(t => referenced.Contains(t.Id)).ToDictionaryAsync(t => t.Id, ct);

        var seenTables = new HashSet<Guid>();
        var seenCodes = new HashSet<string>(StringComparer.Ordinal);

        foreach (var entry in document.Tables)
        {
            if (!areaSet.Contains(entry.AreaId!.Value))
            {
                throw NotFoundException.Of("Ambiente", entry.AreaId);
            }

            if (!Shapes.Contains(entry.Shape))
            {
                throw new RequestValidationException([new FieldViolation("tables.shape", $"Formato desconhecido: {entry.Shape}")]);
            }

            if (entry.X.HasValue != entry.Y.HasValue)
            {
                throw new BusinessRuleException("incomplete_position", $"A posição da mesa {entry.Label} precisa de x e y.");
            }

            if (entry.TableId is { } tableId)
            {
                var table = tables.GetValueOrDefault(tableId) ?? throw NotFoundException.Of("Mesa", tableId);

                tenant.RequireSameOrganization(table.OrganizationId);
                tenant.RequireSameUnit(table.RestaurantUnitId);

                if (!seenTables.Add(tableId))
                {
                    throw new BusinessRuleException("duplicated_table", $"A mesa {table.Label} aparece duas vezes na planta.");
                }
            }

            // Codes are compared after trimming, the same way Normalized stores them. This makes "
            // 5" and "5" duplicates.
            if (!seenCodes.Add(entry.Code.Trim()))
            {
                throw new BusinessRuleException("duplicated_table_code", $"Há duas mesas com o código {entry.Code.Trim()}.");
            }
        }

        var seenStructures = new HashSet<string>(StringComparer.Ordinal);

        foreach (var entry in document.Structures)
        {
            if (!areaSet.Contains(entry.AreaId!.Value))
            {
                throw NotFoundException.Of("Ambiente", entry.AreaId);
            }

            if (!Kinds.Contains(entry.Kind))
            {
                throw new RequestValidationException([new FieldViolation("structures.kind", $"Elemento desconhecido: {entry.Kind}")]);
            }

            if (!seenStructures.Add(entry.Id))
            {
                throw new BusinessRuleException("duplicated_structure", $"Há dois elementos de estrutura com o id {entry.Id}.");
            }
        }
    }

    /// <summary>
    /// O rascunho segue a unidade inteira, como <see cref="PublishAsync"/>: a resposta tem de mostrar
    /// o que de fato virará publicado, não o que estava guardado. A mesa ativa criada depois de o
    /// rascunho ter sido salvo entra sem posição — o professor a encaixa pelo desenho, sem precisar
    /// salvar o rascunho de novo.
    /// </summary>
    private async Task<FloorPlanDocument> WithTablesCreatedSinceAsync(FloorPlanDocument draft, FloorPlan plan, CancellationToken ct)
    {
        var unitId = tenant.UnitId;
        // DraftSavedAt is always set together with Draft and cleared together with it, so it has a
        // value here.
        var savedAt = plan.DraftSavedAt!.Value;

        var inDraft = draft.Tables.Where(e => e.TableId is not null).Select(e => e.TableId!.Value).ToHashSet();
        var missing = await db.RestaurantTables.AsNoTracking()
            .Where(t => t.RestaurantUnitId == unitId && t.Active && t.CreatedAt > savedAt && !inDraft.Contains(t.Id))
            .OrderBy(t => t.DisplayOrder)
            .ThenBy(t => t.Code)
            .ToListAsync(ct);
        if (missing.Count == 0)
        {
            return draft;
        }

        // The added tables have no position, so their reading order places them after every
        // positioned table.
        return new FloorPlanDocument([.. draft.Tables, .. missing.Select(t => ToElement(t) with { X = null, Y = null })], draft.Structures);
    }

    private async Task<FloorPlanDocument> PublishedAsync(FloorPlan? plan, CancellationToken ct)
    {
        var unitId = tenant.UnitId;
        var tables = await db.RestaurantTables.AsNoTracking()
            .Where(t => t.RestaurantUnitId == unitId && t.Active)
            .OrderBy(t => t.DisplayOrder)
            .ThenBy(t => t.Code)
            .ToListAsync(ct);
        // Structures exist only in the stored plan, and tables only as rows.
        var structures = plan is null ? [] : Read<List<StructureElement>>(plan.Structures);

        return new FloorPlanDocument(tables.Select(ToElement).ToList(), structures);
    }

    private static TableElement ToElement(RestaurantTable table)
    {
        var (width, height) = DefaultSize(table.Seats);

        return new TableElement(
            table.Id,
            table.AreaId,
            table.Code,
            table.Label,
            table.Seats,
            table.Shape ?? (table.Seats > 4 ? "RECTANGLE" : "SQUARE"),
            table.PosX,
            table.PosY,
            table.Width ?? width,
            table.Height ?? height,
            table.Rotation,
            table.Section);
    }

    /// <summary>
    /// Seat count maps to a size: 2 or fewer (including zero or negative) gives 56x56, 3 to 4 gives
    /// 72x72, and 5 or more gives 104x64.
    /// </summary>
    private static (int Width, int Height) DefaultSize(int seats) => seats switch
    {
        <= 2 => (56, 56),
        <= 4 => (72, 72),
        _ => (104, 64)
    };

    private async Task<FloorPlanResponse> ResponseAsync(FloorPlanDocument document, FloorPlan? plan, CancellationToken ct)
    {
        var referenced = document.Tables.Where(e => e.TableId is not null).Select(e => e.TableId!.Value).ToList();
        var inService = await LiveTableIdsAsync(referenced, ct);

        return new FloorPlanResponse(
            document.Tables,
            document.Structures,
            plan?.Draft is not null,
            plan?.DraftSavedAt,
            plan?.PublishedAt,
            inService.ToList());
    }

    private async Task<HashSet<Guid>> LiveTableIdsAsync(IEnumerable<Guid> tableIds, CancellationToken ct)
    {
        var ids = tableIds.ToList();
        // A table counts as in service while it has a session link that has not been released.
        var held = await db.ServiceSessionTables.AsNoTracking()
            .Where(l => ids.Contains(l.RestaurantTableId) && l.ReleasedAt == null)
            .Select(l => l.RestaurantTableId)
            .ToListAsync(ct);

        return held.ToHashSet();
    }

    private async Task<FloorPlan> LoadOrCreateAsync(CancellationToken ct)
    {
        var unitId = tenant.UnitId;

        // The row lock holds inside the unit-of-work transaction, so concurrent saves and
        // publishes for the same unit wait on each other. When no plan row exists yet, nothing is
        // locked.
        var locked = await db.FloorPlans
            .FromSql($"select * from floor_plan where restaurant_unit_id = {unitId} for update")
            .ToListAsync(ct);
        var plan = locked.SingleOrDefault();

        if (plan is null)
        {
            plan = new FloorPlan
            {
                Id = Guid.CreateVersion7(),
                OrganizationId = tenant.OrganizationId,
                RestaurantUnitId = unitId
            };
            db.FloorPlans.Add(plan);
        }

        tenant.RequireSameOrganization(plan.OrganizationId);

        return plan;
    }

    private static void DiscardDraft(FloorPlan plan)
    {
        plan.Draft = null;
        plan.DraftSavedAt = null;
        plan.DraftSavedByUserId = null;
    }

    private static T Read<T>(string json)
        => JsonSerializer.Deserialize<T>(json, MesaJson.Options) ?? throw new InvalidOperationException("Stored floor plan is unreadable");
}
