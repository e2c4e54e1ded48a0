/*
 * Manages a restaurant unit's artist cover charge: its settings and covered areas, one attraction
 * per date, the charge written onto each new bill, and a per-unit ledger of CouvertEntry rows.
 * ApplyOnIssueAsync and SetChargeAsync fill the couvert fields on a Bill, and ChargeOf turns those
 * fields into cents. AccrueAsync and ReverseAsync post or cancel the attraction's share of a bill
 * as ledger rows. PayoutAsync takes payouts out of that ledger, and SummaryAsync reports it per
 * cash shift. The unit always comes from TenantContext, and "today" is the unit's local date taken
 * from the injected TimeProvider.
 */
using Solretor.Contracts;

using Solretor.Api.Infrastructure;
using Solretor.Api.Modules.Billing;
using Solretor.Api.Modules.Cash;
using Solretor.Api.Modules.Restaurant;
using Solretor.Api.Modules.Service;
using Solretor.Api.Modules.Tenancy;
using Solretor.Api.Shared;

using Microsoft.EntityFrameworkCore;

using Solretor.ServiceDefaults;

namespace Solretor.Api.Modules.Couvert;

/// <summary>
/// Couvert artístico: configuração da unidade, atrações do dia, cobrança
/// na conta, lançamento do repasse e acerto com a atração.
/// </summary>
public sealed class CouvertService
{
    private readonly MesaDbContext db;
    private readonly TenantContext tenant;
    private readonly UnitOfWork unitOfWork;
    private readonly CashRegisterService cash;
    private readonly AuditWriter audit;
    private readonly OutboxWriter outbox;
    /// <summary>
    /// Every timestamp and every "today" in this class comes from this provider, so tests can fix
    /// the clock.
    /// </summary>
    private readonly TimeProvider clock;

    /// <summary>
    /// Aggregate name shared by audit records and outbox events for settings and ledger entries.
    /// </summary>
    public const string Aggregate = "Couvert";

    public CouvertService(MesaDbContext db, TenantContext tenant, UnitOfWork unitOfWork,
        CashRegisterService cash, AuditWriter audit, OutboxWriter outbox, TimeProvider time)
    {
        this.db = db;
        this.tenant = tenant;
        this.unitOfWork = unitOfWork;
        this.cash = cash;
        this.audit = audit;
        this.outbox = outbox;
        this.clock = time;
    }

    /// <summary>
    /// Read-only view of the unit's settings, its covered area ids and today's active attraction; a
    /// unit without settings still gets a response, with an empty area list.
    /// </summary>
    public async Task<CouvertSettingsResponse> SettingsAsync(CancellationToken ct)
    {
        var unitId = tenant.UnitId;
        var settings = await db.CouvertSettings.AsNoTracking()
            .FirstOrDefaultAsync(s => s.RestaurantUnitId == unitId, ct);
        // Area links are only queried when a settings row exists, since they hang off its Id.
        var areas = settings is null
            ? []
            : await db.CouvertSettingsAreas.AsNoTracking()
                .Where(a => a.CouvertSettingsId == settings.Id)
                .Select(a => a.AreaId)
                .ToListAsync(ct);
        var today = await TodayAsync(unitId, ct);
        return ToResponse(settings, areas, today);
    }

    /// <summary>
    /// Upserts the unit's single settings row and replaces its area links inside one unit of work,
    /// then answers with the same shape as SettingsAsync.
    /// </summary>
    public Task<CouvertSettingsResponse> SaveSettingsAsync(CouvertSettingsRequest request, CancellationToken ct)
        => unitOfWork.RunAsync(async token =>
        {
            var basis = WireEnum.Parse<CouvertBasis>(request.Basis);
            var payout = WireEnum.Parse<CouvertPayoutMode>(request.PayoutMode);
            var startsAt = ParseTime(request.DefaultStartsAt, nameof(request.DefaultStartsAt));
            var endsAt = ParseTime(request.DefaultEndsAt, nameof(request.DefaultEndsAt));
            var exemptAfter = request.ExemptAfter is null
                ? (TimeOnly?)null
                : ParseTime(request.ExemptAfter, nameof(request.ExemptAfter));

            // Percentage payout needs a rate in (0, 1]; 0.3 passes, while 0, 1.5 or a missing rate
            // fail. Other payout modes ignore the rate and store null.
            if (payout is CouvertPayoutMode.Percentage
                && request.PayoutRate is not (> 0m and <= 1m))
                throw new RequestValidationException(
                    [new FieldViolation("payoutRate", "Informe o percentual do repasse, entre 0 e 1.")]);
            // Only equal times are rejected; an end earlier than the start is not rejected here.
            if (startsAt == endsAt)
                throw new RequestValidationException(
                    [new FieldViolation("defaultEndsAt", "A janela do couvert precisa ter duração.")]);

            var unitId = tenant.UnitId;
            // The row is tracked (no AsNoTracking) because it is modified below and saved.
            var settings = await db.CouvertSettings.FirstOrDefaultAsync(
                s => s.RestaurantUnitId == unitId, token);
            // Snapshot of the audited fields before they are changed; it stays null when the row
            // is being created.
            var before = settings is null
                ? null
                : new { settings.Enabled, settings.DefaultAmountCents, Basis = WireEnum.ToWire(settings.Basis) };
            if (settings is null)
            {
                settings = new CouvertSettings
                {
                    Id = Guid.CreateVersion7(),
                    OrganizationId = tenant.OrganizationId,
                    RestaurantUnitId = unitId,
                };
                db.CouvertSettings.Add(settings);
            }

            settings.Enabled = request.Enabled;
            settings.DefaultAmountCents = request.DefaultAmountCents;
            settings.DefaultStartsAt = startsAt;
            settings.DefaultEndsAt = endsAt;
            settings.Basis = basis;
            settings.ExemptAfter = exemptAfter;
            settings.ExemptChildrenMaxAge = request.ExemptChildrenMaxAge;
            settings.WaiterMayExempt = request.WaiterMayExempt;
            settings.PrintNotice = request.PrintNotice;
            settings.PayoutMode = payout;
            settings.PayoutRate = payout is CouvertPayoutMode.Percentage ? request.PayoutRate : null;
            settings.UpdatedAt = clock.GetUtcNow();
            // Persists the settings first; the area changes and the audit record go in a second
            // save within the same unit of work.
            await db.SaveChangesAsync(token);

            // Em quais ambientes a cobrança vale. Vazio vale para todos.
            var wanted = (request.AreaIds ?? []).Distinct().ToList();
            // Every requested id must be an area of this unit. Because wanted was made distinct, a
            // count mismatch means some id is foreign or unknown. For example, 3 ids with only 2
            // found throws.
            if (wanted.Count > 0)
            {
                var owned = await db.Areas.AsNoTracking()
                    .Where(a => a.RestaurantUnitId == unitId && wanted.Contains(a.Id))
                    .Select(a => a.Id)
                    .ToListAsync(token);
                if (owned.Count != wanted.Count)
                    throw new RequestValidationException(
                        [new FieldViolation("areaIds", "Há ambiente que não pertence a esta unidade.")]);
            }
            // Diffs current links against wanted: links no longer wanted are removed and only
            // missing ids are added, so unchanged links keep their rows. An empty list removes
            // every link, which means all areas.
            var current = await db.CouvertSettingsAreas
                .Where(a => a.CouvertSettingsId == settings.Id)
                .ToListAsync(token);
            db.CouvertSettingsAreas.RemoveRange(current.Where(a => !wanted.Contains(a.AreaId)));
            foreach (var id in wanted.Where(id => current.All(a => a.AreaId != id)))
                db.CouvertSettingsAreas.Add(new CouvertSettingsArea
                {
                    Id = Guid.CreateVersion7(),
                    OrganizationId = settings.OrganizationId,
                    CouvertSettingsId = settings.Id,
                    AreaId = id,
                });

            // Only Enabled, DefaultAmountCents and Basis are audited, matching the before
            // snapshot.
            audit.Record("COUVERT", Aggregate, settings.Id, before: before,
                after: new
                {
                    settings.Enabled,
                    settings.DefaultAmountCents,
                    Basis = WireEnum.ToWire(settings.Basis),
                });
            await db.SaveChangesAsync(token);

            // Returns wanted rather than re-reading the links, which matches what was just staged.
            var today = await TodayAsync(unitId, token);
            return ToResponse(settings, wanted, today);
        }, ct);

    /// <summary>
    /// Lists attractions for a date window, inclusive at both ends. With no arguments it covers
    /// today plus 7 days, which is 8 dates. For example, today 10 gives 10 through 17.
    /// </summary>
    public async Task<IReadOnlyList<CouvertAttractionResponse>> AttractionsAsync(
        DateOnly? from, DateOnly? to, CancellationToken ct)
    {
        var unitId = tenant.UnitId;
        var today = await LocalTodayAsync(unitId, ct);
        var start = from ?? today;
        var end = to ?? start.AddDays(7);

        var items = await db.CouvertAttractions.AsNoTracking()
            .Where(a => a.RestaurantUnitId == unitId
                     && a.PerformsOn >= start
                     && a.PerformsOn <= end)
            .OrderBy(a => a.PerformsOn)
            .Select(a => new CouvertAttractionResponse(a.Id, a.PerformsOn, a.Name,
                Text(a.StartsAt), Text(a.EndsAt), a.AmountCents, a.Active))
            .ToListAsync(ct);
        return items;
    }

    /// <summary>
    /// Upserts the attraction keyed by unit and PerformsOn, so a unit holds at most one attraction
    /// per date; saving a second one for the same date overwrites it.
    /// </summary>
    public Task<CouvertAttractionResponse> SaveAttractionAsync(
        CouvertAttractionRequest request, CancellationToken ct)
        => unitOfWork.RunAsync(async token =>
        {
            var startsAt = ParseTime(request.StartsAt, nameof(request.StartsAt));
            var endsAt = ParseTime(request.EndsAt, nameof(request.EndsAt));
            // Only equal times are rejected; an end earlier than the start is not rejected here.
            if (startsAt == endsAt)
                throw new RequestValidationException(
                    [new FieldViolation("endsAt", "A janela da atração precisa ter duração.")]);

            var unitId = tenant.UnitId;
            var performsOn = request.PerformsOn!.Value;
            var attraction = await db.CouvertAttractions.FirstOrDefaultAsync(
                a => a.RestaurantUnitId == unitId && a.PerformsOn == performsOn, token);
            // One timestamp is used for both CreatedAt and UpdatedAt when creating, so they match.
            var now = clock.GetUtcNow();
            var before = attraction is null
                ? null
                : new { attraction.Name, attraction.AmountCents, attraction.Active };
            if (attraction is null)
            {
                attraction = new CouvertAttraction
                {
                    Id = Guid.CreateVersion7(),
                    OrganizationId = tenant.OrganizationId,
                    RestaurantUnitId = unitId,
                    PerformsOn = performsOn,
                    CreatedByUserId = tenant.UserId,
                    CreatedAt = now,
                };
                db.CouvertAttractions.Add(attraction);
            }

            attraction.Name = request.Name.Trim();
            attraction.StartsAt = startsAt;
            attraction.EndsAt = endsAt;
            attraction.AmountCents = request.AmountCents;
            attraction.Active = request.Active;
            attraction.UpdatedAt = now;

            // The audit is recorded before the save so that both go in the same SaveChanges.
            audit.Record("COUVERT", nameof(CouvertAttraction), attraction.Id, before: before,
                after: new { attraction.Name, attraction.AmountCents, attraction.Active, performsOn });
            await db.SaveChangesAsync(token);

            return new CouvertAttractionResponse(attraction.Id, attraction.PerformsOn,
                attraction.Name, Text(attraction.StartsAt), Text(attraction.EndsAt),
                attraction.AmountCents, attraction.Active);
        }, ct);

    /// <summary>
    /// Aplica o couvert na conta que está nascendo, conforme a atração
    /// ativa no dia e no horário em que a mesa foi aberta.
    /// </summary>
    public async Task ApplyOnIssueAsync(Bill bill, ServiceSession session, CancellationToken ct)
    {
        // Settings are looked up by the session's unit, not the tenant's, since this runs when a
        // bill is issued for a given session.
        var settings = await db.CouvertSettings.AsNoTracking()
            .FirstOrDefaultAsync(s => s.RestaurantUnitId == session.RestaurantUnitId, ct);
        if (settings is null || !settings.Enabled) return;

        // FirstAsync throws if the unit row is missing, unlike LocalTodayAsync, which falls back
        // to UTC.
        var unit = await db.RestaurantUnits.AsNoTracking()
            .FirstAsync(u => u.Id == session.RestaurantUnitId, ct);
        var zone = unit.Zone();
        // The session's open time is moved to the unit's zone. Both the attraction date and the
        // time-of-day checks use this local time, so a table opened late at night matches that
        // local date's attraction.
        var seated = TimeZoneInfo.ConvertTime(session.OpenedAt, zone);

        var attraction = await ActiveAttractionAsync(session.RestaurantUnitId,
            DateOnly.FromDateTime(seated.DateTime), ct);
        if (attraction is null) return;
        // The attraction's own window decides; the settings' default window is not consulted here.
        if (!attraction.Covers(TimeOnly.FromDateTime(seated.DateTime))) return;

        // Quem senta depois do horário de isenção não paga.
        if (settings.ExemptAfter is { } exemptAfter
            && TimeOnly.FromDateTime(seated.DateTime) >= exemptAfter) return;

        // O ambiente que conta é o da mesa da sessão.
        if (!await CoversAreasAsync(settings, session.Id, ct)) return;

        // PerTable charges one head. Otherwise it is the guest count with a floor of 1, so 0
        // guests bills 1 and 4 guests bill 4.
        var people = settings.Basis is CouvertBasis.PerTable
            ? 1
            : Math.Max(1, session.GuestCount);

        // Snapshots the attraction's id, name and price onto the bill, so later edits to the
        // attraction do not change this bill. Nothing is saved here; the bill is only mutated in
        // memory.
        bill.CouvertAttractionId = attraction.Id;
        bill.CouvertAttraction = attraction.Name;
        bill.CouvertUnitCents = attraction.AmountCents;
        bill.CouvertPeople = people;
        bill.CouvertExemptPeople = 0;
        bill.CouvertWaived = false;
        bill.CouvertCents = ChargeOf(bill);
    }

    /// <summary>
    /// Ajuste pelo salão: mudar quantas pessoas pagam, quantas são
    /// isentas ou isentar a mesa toda. Só vale com a conta aberta.
    /// </summary>
    public Task<BillResponse> SetChargeAsync(
        Guid billId, CouvertChargeRequest request, Billing.BillingService billing, CancellationToken ct)
        => unitOfWork.RunAsync(async token =>
        {
            // Loads the bill through billing, which hands back an open bill for update, so
            // adjustments only reach open bills.
            var bill = await billing.LoadOpenForUpdateAsync(billId, token);
            if (bill.CouvertAttractionId is null)
                throw new BusinessRuleException(
                    "couvert_not_posted", "Esta conta não tem couvert lançado.");

            var settings = await db.CouvertSettings.AsNoTracking()
                .FirstOrDefaultAsync(s => s.RestaurantUnitId == bill.RestaurantUnitId, token);
            // A waiver is refused only when Waived is true, the unit has settings with
            // WaiterMayExempt off, and the caller lacks couvert.manage. With no settings row at
            // all, the waiver goes through.
            if (request.Waived == true && settings is { WaiterMayExempt: false }
                && !tenant.Permissions.Contains("couvert.manage"))
                throw new ForbiddenOperationException(
                    "couvert_waiver_not_allowed", "Isentar a mesa do couvert precisa de um gerente.");

            var before = new { bill.CouvertPeople, bill.CouvertExemptPeople, bill.CouvertWaived, bill.CouvertCents };
            // Null fields in the request keep the bill's current values, so a request can change
            // just one of them.
            bill.CouvertPeople = request.People ?? bill.CouvertPeople;
            bill.CouvertExemptPeople = request.ExemptPeople ?? bill.CouvertExemptPeople;
            bill.CouvertWaived = request.Waived ?? bill.CouvertWaived;
            // Checked after merging, so a request changing only ExemptPeople is still compared
            // with the stored People. For example, 4 people with 5 exempt throws.
            if (bill.CouvertExemptPeople > bill.CouvertPeople)
                throw new BusinessRuleException("Há mais isentos do que pessoas cobradas.");

            // The couvert is recalculated before the bill total, so the balance check sees the new
            // amount. A result below zero means more was already received than the new total.
            bill.CouvertCents = ChargeOf(bill);
            await billing.RecalculateAsync(bill, token);
            if (bill.BalanceCents < 0)
                throw new BusinessRuleException(
                    "A conta já recebeu mais do que o novo total: estorne a diferença antes.");

            // The trimmed reason travels with the audit, holding before and after snapshots of the
            // four couvert fields.
            audit.Record("COUVERT", nameof(Bill), bill.Id, request.Reason?.Trim(), before,
                new { bill.CouvertPeople, bill.CouvertExemptPeople, bill.CouvertWaived, bill.CouvertCents });
            return await billing.ToResponseAsync(bill, token);
        }, ct);

    /// <summary>
    /// O que uma conta deve de couvert: nada se a mesa foi isenta, senão o
    /// valor unitário vezes as pessoas não isentas.
    /// </summary>
    public static long ChargeOf(Bill bill)
    {
        // A waived bill owes nothing whatever the head counts.
        if (bill.CouvertWaived) return 0L;
        // Unit price times heads not exempted, floored at zero. For example, 3000 cents with 4
        // people and 1 exempt gives 9000; with 2 people and 3 exempt it gives 0.
        return Money.OfCents(bill.CouvertUnitCents)
            .Times(Math.Max(0, bill.CouvertPeople - bill.CouvertExemptPeople))
            .Cents;
    }

    /// <summary>
    /// Lança, uma única vez por conta, a parte do couvert que cabe à atração.
    /// </summary>
    public async Task AccrueAsync(Bill bill, CancellationToken ct)
    {
        // Bills without a charge or without an attraction post nothing.
        if (bill.CouvertCents <= 0 || bill.CouvertAttractionId is null) return;

        // Flushes pending changes so the sum below, which runs in the database, also sees ledger
        // rows only staged in this context.
        await db.SaveChangesAsync(ct);

        // duas conferências para a mesma conta não viram dois lançamentos
        // conta reaberta, com o lançamento estornado, lança de novo ao fechar
        var already = await db.CouvertEntries.Where(e => e.BillId == bill.Id).SumAsync(e => e.AmountCents, ct) > 0;
        if (already) return;

        var settings = await db.CouvertSettings.AsNoTracking()
            .FirstOrDefaultAsync(s => s.RestaurantUnitId == bill.RestaurantUnitId, ct);
        // With settings, ShareOf decides the attraction's part of the charge; without settings,
        // the whole charge goes to the attraction.
        var share = settings?.ShareOf(Money.OfCents(bill.CouvertCents))
                    ?? Money.OfCents(bill.CouvertCents);
        if (share.IsZero) return;

        // The attraction row is read only for its name fallback and PerformsOn; the id comes from
        // the bill.
        var attraction = await db.CouvertAttractions.AsNoTracking()
            .FirstOrDefaultAsync(a => a.Id == bill.CouvertAttractionId, ct);
        // Turno aberto da unidade, se houver.
        var shift = await cash.OpenOfUnitAsync(bill.RestaurantUnitId, ct);

        // Staged with an outbox event but not saved; the caller's save persists both.
        Add(new CouvertEntry
        {
            OrganizationId = bill.OrganizationId,
            RestaurantUnitId = bill.RestaurantUnitId,
            Kind = CouvertEntryKind.Accrual,
            AmountCents = share.Cents,
            AttractionId = bill.CouvertAttractionId,
            Attraction = bill.CouvertAttraction ?? attraction?.Name ?? "—",
            PerformsOn = attraction?.PerformsOn,
            BillId = bill.Id,
            ServiceSessionId = bill.ServiceSessionId,
            CashSessionId = shift?.Id,
        }, "couvert.accrued");
    }

    /// <summary>Cancelar uma conta com couvert tira o rateio da atração.</summary>
    public async Task ReverseAsync(Bill bill, CancellationToken ct)
    {
        // Same flush as in AccrueAsync, so entries staged in this context are counted.
        await db.SaveChangesAsync(ct);

        var entries = await db.CouvertEntries.AsNoTracking()
            .Where(e => e.BillId == bill.Id)
            .ToListAsync(ct);
        // Reverses only when the bill has an accrual row; reversal data is copied from that first
        // accrual.
        var entry = entries.FirstOrDefault(e => e.Kind == CouvertEntryKind.Accrual);
        if (entry is null) return;

        // Só estorna o que ainda resta lançado para a conta.
        var net = entries.Aggregate(Money.Zero, (total, e) => total.Plus(Money.OfCents(e.AmountCents)));
        if (net.Cents <= 0) return;

        // Books the reversal on the open shift if there is one; otherwise it keeps the accrual's
        // shift.
        var shift = await cash.OpenOfUnitAsync(bill.RestaurantUnitId, ct);
        Add(new CouvertEntry
        {
            OrganizationId = entry.OrganizationId,
            RestaurantUnitId = entry.RestaurantUnitId,
            Kind = CouvertEntryKind.Reversal,
            AmountCents = -net.Cents,
            AttractionId = entry.AttractionId,
            Attraction = entry.Attraction,
            PerformsOn = entry.PerformsOn,
            BillId = entry.BillId,
            ServiceSessionId = entry.ServiceSessionId,
            CashSessionId = shift?.Id ?? entry.CashSessionId,
        }, "couvert.reversed");
    }

    /// <summary>
    /// Runs idempotently by route and key, so a repeated request with the same key returns the
    /// stored result instead of paying again.
    /// </summary>
    public Task<CouvertSummaryResponse> PayoutAsync(
        string idempotencyKey, CouvertPayoutRequest request, CancellationToken ct)
        => unitOfWork.RunIdempotentAsync("POST /api/v1/couvert/payouts", idempotencyKey, request,
            true, async token =>
            {
                var unitId = tenant.UnitId;
                // Dois acertos ao mesmo tempo não passam do saldo juntos.
                await db.Database.ExecuteSqlAsync(
                    $"select pg_advisory_xact_lock(hashtextextended({$"couvert:{unitId}"}, 0))", token);

                // The pending balance is unit-wide across all shifts. For example, 12000 pending
                // lets a 12000 payout through but not 12001.
                var pending = await PendingAsync(unitId, token);
                if (request.AmountCents > pending)
                    throw new BusinessRuleException(
                        "payout_exceeds_pending", "O acerto é maior que o saldo do couvert a repassar.");

                // The payout is labeled with today's active attraction, or with placeholders when
                // there is none.
                var today = await ActiveAttractionAsync(unitId, await LocalTodayAsync(unitId, token), token);

                // Pago do caixa, o repasse exige turno aberto e sai dele como
                // movimento; fora do caixa, fica só registrado.
                var shift = request.FromDrawer
                    ? await cash.RequireOpenSessionAsync(request.CashSessionId, token)
                    : await cash.FindOpenSessionAsync(request.CashSessionId, token);
                if (request.FromDrawer)
                    cash.AddMovement(shift, CashMovementKind.Couvert, -request.AmountCents, null,
                        "Repasse do couvert artístico - " + (today?.Name ?? "atração"));

                var note = string.IsNullOrWhiteSpace(request.Notes) ? null : request.Notes.Trim();
                // Stored negative, so PendingAsync's plain sum drops by the paid amount.
                var entry = Add(new CouvertEntry
                {
                    OrganizationId = tenant.OrganizationId,
                    RestaurantUnitId = unitId,
                    Kind = CouvertEntryKind.Payout,
                    AmountCents = -request.AmountCents,
                    AttractionId = today?.Id,
                    Attraction = today?.Name ?? "—",
                    PerformsOn = today?.PerformsOn,
                    CashSessionId = shift?.Id,
                    FromDrawer = request.FromDrawer,
                    Reason = note,
                }, "couvert.paid_out");

                audit.Record("COUVERT", Aggregate, entry.Id, note,
                    before: new { pending }, after: new { request.AmountCents, request.FromDrawer });
                await db.SaveChangesAsync(token);
                // The summary is for the shift used, or for the unit's open shift when the payout
                // had none.
                return await BuildSummaryAsync(shift ?? await cash.OpenOfUnitAsync(unitId, token), token);
            }, ct);

    public async Task<CouvertSummaryResponse> SummaryAsync(Guid? cashSessionId, CancellationToken ct)
    {
        CashSession? shift;
        // An explicit shift must belong to the caller's organization and unit; without one, the
        // unit's open shift is used and may be null.
        if (cashSessionId is { } id)
        {
            shift = await db.CashSessions.AsNoTracking().FirstOrDefaultAsync(s => s.Id == id, ct)
                ?? throw NotFoundException.Of("Turno de caixa", id);
            tenant.RequireSameOrganization(shift.OrganizationId);
            tenant.RequireSameUnit(shift.RestaurantUnitId);
        }
        else
        {
            shift = await cash.OpenOfUnitAsync(tenant.UnitId, ct);
        }
        return await BuildSummaryAsync(shift, ct);
    }

    private async Task<CouvertSummaryResponse> BuildSummaryAsync(CashSession? shift, CancellationToken ct)
    {
        var unitId = tenant.UnitId;
        // With no shift, the entry list is empty, but today's attraction and the unit-wide pending
        // balance are still reported.
        var entries = shift is null
            ? []
            : await db.CouvertEntries.AsNoTracking()
                .Where(e => e.CashSessionId == shift.Id)
                .OrderBy(e => e.CreatedAt).ThenBy(e => e.Id)
                .ToListAsync(ct);
        var codes = await SessionCodesAsync(entries, ct);

        // Accruals plus reversals, which are negative, so this is the shift's net accrued amount.
        var accrued = entries.Where(e => e.Kind != CouvertEntryKind.Payout)
            .Aggregate(Money.Zero, (total, e) => total.Plus(Money.OfCents(e.AmountCents)));
        // Payouts are stored negative and subtracted from zero, so this total comes out as a
        // positive number.
        var voided = entries.Where(e => e.Kind == CouvertEntryKind.Payout)
            .Aggregate(Money.Zero, (total, e) => total.Minus(Money.OfCents(e.AmountCents)));

        // BillId is dereferenced only for accruals, which AccrueAsync always creates with a bill.
        var billIds = entries.Where(e => e.Kind == CouvertEntryKind.Accrual)
            .Select(e => e.BillId!.Value).ToList();
        var bills = await db.Bills.AsNoTracking().Where(b => billIds.Contains(b.Id)).ToListAsync(ct);
        var cover = bills.Sum(b => b.CouvertPeople - b.CouvertExemptPeople);
        var paying = bills.Sum(b => b.CouvertExemptPeople);
        var scheduled = bills.Aggregate(Money.Zero,
            (total, b) => total.Plus(Money.OfCents(b.CouvertUnitCents).Times(b.CouvertExemptPeople)));

        var today = await ActiveAttractionAsync(unitId, await LocalTodayAsync(unitId, ct), ct);
        // Pending is not limited to the shift; it is the whole unit's outstanding balance.
        var pending = await PendingAsync(unitId, ct);

        return new CouvertSummaryResponse(
            shift?.Id,
            ToResponse(today),
            accrued.Cents,
            voided.Cents,
            pending,
            cover,
            paying,
            scheduled.Cents,
            entries.Select(e => new CouvertEntryResponse(
                e.Id,
                WireEnum.ToWire(e.Kind),
                e.AmountCents,
                e.Attraction,
                e.PerformsOn,
                e.BillId,
                e.ServiceSessionId is { } sid ? codes.GetValueOrDefault(sid) : null,
                e.FromDrawer,
                e.Reason,
                e.CreatedAt)).ToList());
    }

    /// <summary>
    /// Quanto há de couvert a repassar numa unidade: lançado menos já
    /// acertado. Estorno é lançamento negativo, então a soma bruta já desconta.
    /// </summary>
    private async Task<long> PendingAsync(Guid unitId, CancellationToken ct) =>
        await db.CouvertEntries.AsNoTracking()
            .Where(e => e.RestaurantUnitId == unitId)
            .SumAsync(e => e.AmountCents, ct);

    /// <summary>
    /// Maps the service session ids found in the entries to their session codes, for display in
    /// each entry row.
    /// </summary>
    private async Task<Dictionary<Guid, long>> SessionCodesAsync(
        IReadOnlyList<CouvertEntry> entries, CancellationToken ct)
    {
        var ids = entries.Where(e => e.ServiceSessionId is not null)
            .Select(e => e.ServiceSessionId!.Value).Distinct().ToList();
        // Skips the query when no entry has a session.
        if (ids.Count == 0) return [];
        return await db.ServiceSessions.AsNoTracking()
            .Where(s => ids.Contains(s.Id))
            .ToDictionaryAsync(s => s.Id, s => s.Code, ct);
    }

    /// <summary>
    /// Only active attractions count. With the unit-and-date upsert there is at most one per date.
    /// </summary>
    private Task<CouvertAttraction?> ActiveAttractionAsync(Guid unitId, DateOnly date, CancellationToken ct) =>
        db.CouvertAttractions.AsNoTracking()
            .FirstOrDefaultAsync(a => a.RestaurantUnitId == unitId && a.PerformsOn == date && a.Active, ct);

    private async Task<CouvertAttraction?> TodayAsync(Guid unitId, CancellationToken ct) =>
        await ActiveAttractionAsync(unitId, await LocalTodayAsync(unitId, ct), ct);

    /// <summary>
    /// The unit's local date now; an unknown unit falls back to UTC.
    /// </summary>
    private async Task<DateOnly> LocalTodayAsync(Guid unitId, CancellationToken ct)
    {
        var unit = await db.RestaurantUnits.AsNoTracking().FirstOrDefaultAsync(u => u.Id == unitId, ct);
        var zone = unit?.Zone() ?? TimeZoneInfo.Utc;
        return DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(clock.GetUtcNow(), zone).DateTime);
    }

    /// <summary>
    /// Com ambientes marcados, dispara só em mesa num deles. Sem nada
    /// marcado, vale a casa toda.
    /// </summary>
    private async Task<bool> CoversAreasAsync(CouvertSettings settings, Guid sessionId, CancellationToken ct)
    {
        // With no area links, the whole unit is covered.
        var areas = await db.CouvertSettingsAreas.AsNoTracking()
            .Where(a => a.CouvertSettingsId == settings.Id)
            .Select(a => a.AreaId)
            .ToListAsync(ct);
        if (areas.Count == 0) return true;

        // Only tables still linked to the session (ReleasedAt null) count, so a table released
        // after a move does not qualify the session.
        return await db.ServiceSessionTables.AsNoTracking()
            .Join(db.RestaurantTables.AsNoTracking(), link => link.RestaurantTableId, table => table.Id,
                (link, table) => new { link, table })
            .Where(x => x.link.ServiceSessionId == sessionId
                     && x.link.ReleasedAt == null
                     && areas.Contains(x.table.AreaId))
            .AnyAsync(x => true, ct);
    }

    /// <summary>
    /// Gives the entry its id, author and time, stages it, and records the outbox event in the same
    /// context. Both are persisted by the same later save, and nothing is saved here.
    /// </summary>
    private CouvertEntry Add(CouvertEntry entry, string eventType)
    {
        entry.Id = Guid.CreateVersion7();
        entry.CreatedByUserId = tenant.UserId;
        entry.CreatedAt = clock.GetUtcNow();
        db.CouvertEntries.Add(entry);
        outbox.Record(entry.OrganizationId, entry.RestaurantUnitId, Aggregate, entry.Id, eventType,
            new { entry.Id, entry.AmountCents, entry.Attraction });
        return entry;
    }

    /// <summary>
    /// A null settings row is replaced by a fresh CouvertSettings, so callers get the same shape
    /// whether or not the unit ever saved settings.
    /// </summary>
    private static CouvertSettingsResponse ToResponse(
        CouvertSettings? settings, IReadOnlyList<Guid> areaIds, CouvertAttraction? today)
    {
        settings ??= new CouvertSettings();
        return new(settings.RestaurantUnitId,
            settings.Enabled,
            settings.DefaultAmountCents,
            Text(settings.DefaultStartsAt),
            Text(settings.DefaultEndsAt),
            WireEnum.ToWire(settings.Basis),
            settings.ExemptAfter is { } after ? Text(after) : null,
            settings.ExemptChildrenMaxAge,
            settings.WaiterMayExempt,
            settings.PrintNotice,
            WireEnum.ToWire(settings.PayoutMode),
            settings.PayoutRate,
            areaIds,
            ToResponse(today));
    }

    private static CouvertAttractionResponse? ToResponse(CouvertAttraction? attraction) =>
        attraction is null
            ? null
            : new CouvertAttractionResponse(attraction.Id, attraction.PerformsOn, attraction.Name,
                Text(attraction.StartsAt), Text(attraction.EndsAt), attraction.AmountCents, attraction.Active);

    /// <summary>
    /// 24-hour hours and minutes; the colon is escaped so it stays literal, for example "21:30".
    /// </summary>
    private static string Text(TimeOnly value) => value.ToString("HH\\:mm");

    /// <summary>
    /// Accepts only the exact HH:mm format and reports the field in camel case, so an error on
    /// DefaultStartsAt is keyed as "defaultStartsAt".
    /// </summary>
    private static TimeOnly ParseTime(string value, string field)
    {
        if (!TimeOnly.TryParseExact(value, "HH\\:mm", out var parsed))
            throw new RequestValidationException(
                [new FieldViolation(Camel(field), "Informe um horário no formato HH:mm.")]);
        return parsed;
    }

    /// <summary>
    /// Lowers only the first character: "ExemptAfter" becomes "exemptAfter".
    /// </summary>
    private static string Camel(string field) => char.ToLowerInvariant(field[0]) + field[1..];
}
