/*
 * Keeps a per-waiter ledger of service-fee entries and reports on it: positive accruals as bills
 * are paid, negative reversals on refunds, and negative payouts when the cashier settles. Accrual
 * and reversal add an entry and an outbox event to the shared context but do not save it
 * themselves. A payout runs inside an idempotent unit of work that locks, checks the balance,
 * optionally takes cash from the drawer, audits and saves. A waiter's standing balance is the
 * plain sum of every entry amount in the unit, so the sign of each entry kind carries the meaning.
 * Reports list one shift's entries per waiter beside that unit-wide balance, with payment, session
 * code and table labels joined in.
 */
using System.Linq;
using Solretor.Api.Infrastructure;
using Solretor.Api.Modules.Billing;
using Solretor.Api.Modules.Cash;
using Solretor.Api.Modules.Identity;
using Solretor.Api.Modules.Restaurant;
using Solretor.Api.Modules.Service;
using Solretor.Api.Shared;
using Solretor.Contracts;
using Solretor.ServiceDefaults;
using Microsoft.EntityFrameworkCore;

namespace Solretor.Api.Modules.Payments;

/// <summary>
/// Service-fee accrual, reversal and payout. The fee is accrued per waiter as bills are paid and
/// is settled with the waiter by the cashier, from the drawer or otherwise.
/// </summary>
public sealed class ServiceFeeService
{
    /// <summary>
    /// Aggregate name shared by the outbox events and the payout audit record.
    /// </summary>
    public const string Aggregate = "ServiceFee";

    private readonly MesaDbContext db;
    private readonly TenantContext tenant;
    private readonly UnitOfWork unitOfWork;
    /// <summary>
    /// Supplies the open shift of a unit and records drawer movements for payouts from the drawer.
    /// </summary>
    private readonly CashRegisterService cash;
    private readonly StaffDirectory staff;
    private readonly AuditWriter audit;
    private readonly OutboxWriter outbox;
    private readonly TimeProvider time;

    public ServiceFeeService(
        MesaDbContext db,
        TenantContext tenant,
        UnitOfWork unitOfWork,
        CashRegisterService cash,
        StaffDirectory staff,
        AuditWriter audit,
        OutboxWriter outbox,
        TimeProvider time)
    {
        this.db = db;
        this.tenant = tenant;
        this.unitOfWork = unitOfWork;
        this.cash = cash;
        this.staff = staff;
        this.audit = audit;
        this.outbox = outbox;
        this.time = time;
    }

    /// <summary>
    /// Records service fee for a payment on a bill. While the bill is still open the payment accrues
    /// a proportional fee. The payment that settles it accrues whatever of the fee earned by the
    /// bill's net non-courtesy payments has not been accrued yet. Courtesies accrue nothing.
    /// </summary>
    public async Task AccrueAsync(Bill bill, Payment payment, CancellationToken ct)
    {
        // Courtesy payments and bills without a fee return before any query, so they leave no
        // entry and publish no event.
        if (PaymentMethodRules.IsCourtesy(payment.Method) || bill.ServiceFeeCents == 0)
        {
            return;
        }

        // Flushes pending changes first because the queries below bypass the change tracker, so
        // they must see this payment and any entries added earlier in the same unit of work.
        await db.SaveChangesAsync(ct);
        // SingleAsync throws if the bill's service session is not found.
        var waiterUserId = await db.ServiceSessions.AsNoTracking()
            .Where(s => s.Id == bill.ServiceSessionId)
            .Select(s => s.WaiterUserId)
            .SingleAsync(ct);

        var fee = Money.OfCents(bill.ServiceFeeCents);
        Money amount;
        // A zero balance means this payment settles the bill, so it takes the remainder instead of
        // its own share. Example: fee 1000 on a 10000 total, paid 4000 then 6000; the first
        // accrues 400, the settling one gets 1000 for 10000 net paid, minus 400 already accrued,
        // so 600.
        if (bill.BalanceCents == 0)
        {
            // Sums every entry on the bill, so earlier reversals count as negatives and lower what
            // has already been allocated.
            var allocated = (await db.ServiceFeeEntries.AsNoTracking()
                    .Where(e => e.BillId == bill.Id)
                    .Select(e => e.AmountCents)
                    .ToListAsync(ct))
                .Aggregate(Money.Zero, (total, cents) => total.Plus(Money.OfCents(cents)));
            // Voided and courtesy payments earn no fee; each remaining payment counts at its
            // NetCents, and the current one is included thanks to the flush above.
            var payments = await db.Payments.AsNoTracking()
                .Where(p => p.BillId == bill.Id
                    && p.Status != PaymentStatus.Voided
                    && p.Method != PaymentMethod.Courtesy)
                .ToListAsync(ct);
            var paid = payments.Aggregate(Money.Zero, (total, p) => total.Plus(Money.OfCents(p.NetCents)));
            amount = fee.Proportion(paid.Cents, bill.TotalCents).Minus(allocated);
        }
        else
        {
            // Open bill: the fee share of this payment alone, e.g. fee 1000, total 10000, payment
            // 2500 gives 250.
            amount = fee.Proportion(payment.AmountCents, bill.TotalCents);
        }
        // A zero share writes no entry.
        if (amount.IsZero)
        {
            return;
        }

        // The entry carries the payment's shift, so it shows in that shift's report, and the
        // payment id lets ReverseAsync find it later.
        var entry = new ServiceFeeEntry
        {
            Id = Guid.CreateVersion7(),
            OrganizationId = bill.OrganizationId,
            RestaurantUnitId = bill.RestaurantUnitId,
            WaiterUserId = waiterUserId,
            Kind = ServiceFeeEntryKind.Accrual,
            AmountCents = amount.Cents,
            CashSessionId = payment.CashSessionId,
            PaymentId = payment.Id,
            BillId = bill.Id,
            ServiceSessionId = bill.ServiceSessionId,
            CreatedByUserId = tenant.UserId,
            CreatedAt = time.GetUtcNow(),
        };
        db.ServiceFeeEntries.Add(entry);
        Publish(entry, "service_fee.accrued");
    }

    /// <summary>
    /// Reverses the fee accrued on a payment: for a partial refund, the part accrued on the refunded
    /// amount; otherwise everything of it that still stands.
    /// </summary>
    public async Task ReverseAsync(Payment payment, long refundCents, CancellationToken ct)
    {
        // Flushes so the query below sees reversal entries added earlier in the same unit of work.
        await db.SaveChangesAsync(ct);
        // All entries on this payment: its accrual plus any earlier reversals.
        var entries = await db.ServiceFeeEntries.AsNoTracking()
            .Where(e => e.PaymentId == payment.Id)
            .ToListAsync(ct);
        // No accrual (courtesy, no fee, or a zero share) means nothing to reverse.
        var accrual = entries.FirstOrDefault(e => e.Kind == ServiceFeeEntryKind.Accrual);
        if (accrual is null)
        {
            return;
        }

        // The standing amount after earlier reversals, e.g. accrual 300 with a reversal of -100
        // leaves 200; zero or less returns without writing.
        var accrued = entries.Aggregate(Money.Zero, (total, e) => total.Plus(Money.OfCents(e.AmountCents)));
        if (accrued.Cents <= 0)
        {
            return;
        }

        // A partial refund returns the fee that was accrued on the refunded part, with no more than
        // what is still standing. Otherwise everything still standing is returned.
        Money amount;
        // Example of the partial case: accrual 300 on a 3000 payment, refund 1000 gives 100,
        // capped at what still stands. Once the refunded total reaches the amount, the whole
        // remainder is returned, which also clears rounding leftovers.
        if (payment.RefundedCents < payment.AmountCents)
        {
            var owed = Money.OfCents(accrual.AmountCents)
                .Proportion(refundCents, payment.AmountCents);
            amount = Money.OfCents(Math.Min(accrued.Cents, owed.Cents));
        }
        else
        {
            amount = accrued;
        }
        if (amount.Cents <= 0)
        {
            return;
        }

        // The reversal is booked to the shift open when the refund happens, falling back to the
        // accrual's shift.
        var shift = await cash.OpenOfUnitAsync(payment.RestaurantUnitId, ct);
        var entry = new ServiceFeeEntry
        {
            Id = Guid.CreateVersion7(),
            OrganizationId = accrual.OrganizationId,
            RestaurantUnitId = accrual.RestaurantUnitId,
            WaiterUserId = accrual.WaiterUserId,
            Kind = ServiceFeeEntryKind.Reversal,
            AmountCents = -amount.Cents,
            // The unit's open shift if there is one, else the shift of the accrual.
            CashSessionId = shift?.Id ?? accrual.CashSessionId,
            PaymentId = payment.Id,
            BillId = accrual.BillId,
            ServiceSessionId = accrual.ServiceSessionId,
            CreatedByUserId = tenant.UserId,
            CreatedAt = time.GetUtcNow(),
        };
        db.ServiceFeeEntries.Add(entry);
        // The stored amount is negative, and the event carries it with that sign.
        Publish(entry, "service_fee.reversed");
    }

    /// <summary>A manual settlement: the cashier hands `request.AmountCents` to a waiter.</summary>
    public Task<ServiceFeeSummaryResponse> PayoutAsync(
        string idempotencyKey,
        PayoutRequest request,
        CancellationToken ct) =>
        // Read-check-write on the waiter's fee balance. The advisory lock serialises payouts to the
        // same waiter of the unit, so two concurrent ones cannot both pass the guard.
        unitOfWork.RunIdempotentAsync("POST /api/v1/service-fees/payouts", idempotencyKey, request, true,
            async token =>
            {
                // The unit comes from the caller's tenant context, never from the request.
                var unitId = tenant.UnitId;
                // Nullable.Value throws InvalidOperationException if WaiterUserId is null.
                var waiterUserId = request.WaiterUserId!.Value;
                var lockKey = $"service-fee:{unitId}:{waiterUserId}";
                // A transaction-scoped Postgres advisory lock on a hash of the unit and waiter; it
                // is held until the unit of work's transaction ends, and the interpolated key is
                // sent as a parameter.
                await db.Database.ExecuteSqlAsync(
                    $"select pg_advisory_xact_lock(hashtextextended({lockKey}, 0))", token);

                // An unknown waiter fails with not found before any balance check.
                var names = await staff.NamesAsync([waiterUserId], token);
                if (!names.TryGetValue(waiterUserId, out var name))
                {
                    throw NotFoundException.Of("Usuário", waiterUserId);
                }

                // The balance is unit-wide across all shifts; a waiter with no entries gets 0, so
                // any positive payout is rejected, while paying exactly the balance is allowed.
                var pending = await PendingByWaiterAsync(unitId, token);
                var balance = pending.GetValueOrDefault(waiterUserId);
                if (request.AmountCents > balance)
                {
                    throw new BusinessRuleException(
                        "payout_exceeds_pending",
                        $"O acerto é maior que o saldo de taxa de serviço de {name}.");
                }

                // A payout from the drawer needs the open shift; any other payout is tied to the
                // shift only if one is open.
                var shift = request.FromDrawer
                    ? await cash.RequireOpenSessionAsync(request.CashSessionId, token)
                    : await cash.FindOpenSessionAsync(request.CashSessionId, token);

                if (request.FromDrawer)
                {
                    // The negative movement takes the cash out of the shift's drawer and is saved
                    // with the entry below.
                    cash.AddMovement(shift!, CashMovementKind.ServiceFee, -request.AmountCents,
                        null, $"Acerto da taxa de serviço - {name}");
                }

                // Blank or whitespace notes are stored as null, others trimmed.
                var reason = string.IsNullOrWhiteSpace(request.Notes) ? null : request.Notes.Trim();
                var entry = new ServiceFeeEntry
                {
                    Id = Guid.CreateVersion7(),
                    OrganizationId = tenant.OrganizationId,
                    RestaurantUnitId = unitId,
                    WaiterUserId = waiterUserId,
                    Kind = ServiceFeeEntryKind.Payout,
                    AmountCents = -request.AmountCents,
                    CashSessionId = shift?.Id,
                    FromDrawer = request.FromDrawer,
                    Reason = reason,
                    CreatedByUserId = tenant.UserId,
                    CreatedAt = time.GetUtcNow(),
                };
                db.ServiceFeeEntries.Add(entry);
                // The audit stores the balance before the payout as the prior state and the
                // request as the new one.
                audit.Record(
                    "SERVICE_FEE",
                    Aggregate,
                    entry.Id,
                    reason,
                    new { PendingCents = balance },
                    new { WaiterUserId = waiterUserId, request.AmountCents, request.FromDrawer });
                Publish(entry, "service_fee.paid_out");

                // Saves here so the summary built next reads the new payout entry from the
                // database.
                await db.SaveChangesAsync(token);
                // Returns the report of the payout's shift, or of the unit's open shift when the
                // payout has none.
                return await BuildAsync(shift ?? await cash.OpenOfUnitAsync(unitId, token), null, token);
            }, ct);

    /// <summary>Report for one shift (defaults to the open one).</summary>
    public async Task<ServiceFeeSummaryResponse> SummaryAsync(Guid? cashSessionId, CancellationToken ct)
    {
        CashSession? shift;
        // An explicit shift must exist and belong to the caller's organization and unit. Otherwise
        // the open shift is used, which may be null and then gives a report with balances but no
        // entries.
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

        return await BuildAsync(shift, null, ct);
    }

    /// <summary>The waiter's own standing position, open shift only.</summary>
    public async Task<ServiceFeeSummaryResponse> MineAsync(CancellationToken ct)
    {
        // Restricts the report to the caller's own user id, so only their entries and balance are
        // listed.
        var shift = await cash.OpenOfUnitAsync(tenant.UnitId, ct);
        return await BuildAsync(shift, tenant.UserId, ct);
    }

    private async Task<ServiceFeeSummaryResponse> BuildAsync(
        CashSession? shift, Guid? onlyWaiter, CancellationToken ct)
    {
        var pending = await PendingByWaiterAsync(tenant.UnitId, ct);
        // Without a shift the entry list is empty, though standing balances are still reported.
        var entries = shift is null
            ? []
            : await db.ServiceFeeEntries.AsNoTracking()
                .Where(e => e.CashSessionId == shift.Id)
                .OrderBy(e => e.CreatedAt)
                .ThenBy(e => e.Id)
                .ToListAsync(ct);

        var waiterIds = new List<Guid>();
        if (onlyWaiter is { } only)
        {
            waiterIds.Add(only);
        }
        else
        {
            // Every waiter active in the shift, plus anyone with a non-zero standing balance.
            waiterIds.AddRange(entries.Select(e => e.WaiterUserId)
                .Concat(pending.Where(p => p.Value != 0).Select(p => p.Key))
                .Distinct());
        }

        // Waiters without a name are shown as a dash below.
        var names = await staff.NamesAsync(waiterIds, ct);
        // Lines are built for exactly the entries of listed waiters, so the lines[e.Id] lookup
        // below always finds its key.
        var lines = await EntryLinesAsync(
            entries.Where(e => waiterIds.Contains(e.WaiterUserId)).ToList(), ct);

        var waiters = new List<ServiceFeeWaiterResponse>(waiterIds.Count);
        foreach (var waiter in waiterIds)
        {
            var own = entries.Where(e => e.WaiterUserId == waiter).ToList();
            // Within the shift, accrued is accruals net of reversals and paidOut turns negative
            // payouts positive. Example: accrual 500, reversal -100, payout -300 gives accrued 400
            // and paid out 300, while pending is the unit-wide sum and can differ from 100.
            var accrued = own.Where(e => e.Kind != ServiceFeeEntryKind.Payout)
                .Aggregate(Money.Zero, (total, e) => total.Plus(Money.OfCents(e.AmountCents)));
            var paidOut = own.Where(e => e.Kind == ServiceFeeEntryKind.Payout)
                .Aggregate(Money.Zero, (total, e) => total.Minus(Money.OfCents(e.AmountCents)));
            waiters.Add(new ServiceFeeWaiterResponse(
                waiter,
                names.GetValueOrDefault(waiter, "—"),
                accrued.Cents,
                paidOut.Cents,
                pending.GetValueOrDefault(waiter),
                own.Select(e => lines[e.Id]).ToList()));
        }

        // Alphabetical by waiter name.
        waiters.Sort((a, b) => string.Compare(a.WaiterName, b.WaiterName, StringComparison.CurrentCultureIgnoreCase));

        // Totals are the sums of the per-waiter figures after sorting.
        return new ServiceFeeSummaryResponse(
            shift?.Id,
            waiters.Aggregate(Money.Zero, (total, w) => total.Plus(Money.OfCents(w.AccruedCents))).Cents,
            waiters.Aggregate(Money.Zero, (total, w) => total.Plus(Money.OfCents(w.PaidOutCents))).Cents,
            waiters.Aggregate(Money.Zero, (total, w) => total.Plus(Money.OfCents(w.PendingCents))).Cents,
            waiters);
    }

    /// <summary>
    /// Standing fee balance per waiter: everything ever accrued, less everything paid out and
    /// everything reversed. All entries of the unit, never just one shift.
    /// </summary>
    private async Task<Dictionary<Guid, long>> PendingByWaiterAsync(Guid unitId, CancellationToken ct) =>
        await db.ServiceFeeEntries.AsNoTracking()
            .Where(e => e.RestaurantUnitId == unitId)
            .GroupBy(e => e.WaiterUserId)
            .Select(g => new { g.Key, Balance = g.Sum(e => e.AmountCents) })
            .ToDictionaryAsync(g => g.Key, g => g.Balance, ct);

    /// <summary>Loads the payments, session codes and table labels the lines need.</summary>
    private async Task<Dictionary<Guid, ServiceFeeEntryResponse>> EntryLinesAsync(
        IReadOnlyList<ServiceFeeEntry> entries, CancellationToken ct)
    {
        // Distinct ids keep the Contains lists below short; entries without a payment or session
        // are skipped.
        var paymentIds = entries.Where(e => e.PaymentId is not null)
            .Select(e => e.PaymentId!.Value).Distinct().ToList();
        var sessionIds = entries.Where(e => e.ServiceSessionId is not null)
            .Select(e => e.ServiceSessionId!.Value).Distinct().ToList();
        var payments = await db.Payments.AsNoTracking()
            .Where(p => paymentIds.Contains(p.Id))
            .ToDictionaryAsync(p => p.Id, ct);
        var codes = await db.ServiceSessions.AsNoTracking()
            .Where(s => sessionIds.Contains(s.Id))
            .ToDictionaryAsync(s => s.Id, s => s.Code, ct);
        // Ordered by JoinedAt so each session's labels come in the order tables joined; Distinct
        // then keeps the first occurrence of a repeated label.
        var tables = await db.ServiceSessionTables.AsNoTracking()
            .Join(db.RestaurantTables.AsNoTracking(),
                link => link.RestaurantTableId,
                table => table.Id,
                (link, table) => new { link, table })
            .Where(x => sessionIds.Contains(x.link.ServiceSessionId))
            .OrderBy(x => x.link.JoinedAt)
            .Select(x => new { x.link.ServiceSessionId, x.table.Label })
            .ToListAsync(ct);
        var tablesBySession = tables.GroupBy(t => t.ServiceSessionId)
            .ToDictionary(g => g.Key, g => (IReadOnlyList<string>)g.Select(t => t.Label).Distinct().ToList());

        return entries.ToDictionary(e => e.Id, e =>
        {
            var payment = e.PaymentId is { } paymentId
                ? payments.GetValueOrDefault(paymentId)
                : null;
            return new ServiceFeeEntryResponse(
                e.Id,
                e.Kind.ToWire(),
                e.AmountCents,
                e.CreatedAt,
                e.PaymentId,
                payment?.Method.ToWire(),
                payment?.AmountCents,
                e.BillId,
                e.ServiceSessionId is { } ssid && codes.TryGetValue(ssid, out var code) ? (long?)code : null,
                e.ServiceSessionId is { } cardId
                    ? tablesBySession.GetValueOrDefault(cardId) ?? []
                    : Array.Empty<string>(),
                e.FromDrawer,
                e.Reason);
        });
    }

    /// <summary>
    /// The outbox payload is the entry id, waiter and signed amount, recorded in the same context
    /// as the entry.
    /// </summary>
    private void Publish(ServiceFeeEntry entry, string eventType) =>
        outbox.Record(entry.OrganizationId, entry.RestaurantUnitId, Aggregate, entry.Id, eventType,
            new { entry.Id, entry.WaiterUserId, entry.AmountCents });
}
