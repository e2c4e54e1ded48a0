/*
 * Persists a bill's pending changes and then builds its full response from fresh, untracked reads:
 * the waiter of its service session, the service fee accruals per payment, the lines, adjustments,
 * payments, split parts with their line links, and payment charges with their category names. Ids
 * of the waiter, accrual owners and part payers go into one sequence, which is resolved by a
 * single staff name lookup. In-memory dictionaries then join the pieces by id before one
 * constructor call maps every entity to its response record.
 */
using Solretor.Api.Modules.Financial;
using Solretor.Api.Modules.Identity;
using Solretor.Api.Modules.Orders;
using Solretor.Api.Modules.Payments;
using Solretor.Api.Modules.Service;
using Solretor.Api.Shared;
using Solretor.Contracts;
using Microsoft.EntityFrameworkCore;

namespace Solretor.Api.Modules.Billing;

/// <summary>
/// Reads of a bill: the lines, the adjustments, the parts with their line
/// assignments, the payments, the charge categories and the charge→payment
/// link, plus the names involved, assembled for the wire.
/// </summary>
public sealed partial class BillingService(
    SolretorDbContext db,
    BillingPaymentsService payments,
    AccountSettlementService settlement,
    StaffDirectory staff)
{
    /// <summary>
    /// Saves the pending changes, then returns the full picture of the bill:
    /// its lines, adjustments, parts with line assignments, payments, charge
    /// categories and the charge→payment link, plus the names involved —
    /// assembled for the wire.
    /// </summary>
    public async Task<BillResponse> SaveAndRespondAsync(Bill bill, CancellationToken ct)
    {
        // Saving comes first because every read below uses AsNoTracking and goes to the database,
        // so unsaved changes to the bill's rows would not show up in the response.
        await db.SaveChangesAsync(ct);
        // Yields null both when no session matches and when the session has no waiter, so the
        // waiter id and name in the response are null in either case.
        var waiterId = await db.ServiceSessions.AsNoTracking()
            .Where(s => s.Id == bill.ServiceSessionId)
            .Select(s => s.WaiterUserId)
            .FirstOrDefaultAsync(ct);

        // The accrued service fee entries of the bill, keyed by payment.
        var accruals = await db.ServiceFeeEntries.AsNoTracking()
            .Where(e => e.BillId == bill.Id
                        && e.Kind == ServiceFeeEntryKind.Accrual
                        && e.PaymentId != null)
            .ToDictionaryAsync(e => e.PaymentId!.Value, ct);

        // The name lookup covers the accrual owners, the waiter and the split parts' payers. An id
        // with no entry in the result simply produces a null name rather than an error.
        var ids = accruals.Values.Select(e => e.UserId);
        // The id sequence is lazy, so Append and the later Concat only queue items and nothing is
        // enumerated until the name lookup runs; repeated ids are passed through as they are.
        if (waiterId is { } waiterUserId)
            ids = ids.Append(waiterUserId);

        // Line order matters here, because the index of each line in this list becomes the
        // position reported for the split part links.
        var lines = await OrderedLinesAsync(bill.Id, descending: false, ct);

        // Bill adjustments — discounts and surcharges — ride along with the
        // lines.
        var adjustments = await db.BillAdjustments.AsNoTracking()
            .Where(a => a.BillId == bill.Id)
            .OrderBy(a => a.CreatedAt).ThenBy(a => a.Id)
            .ToListAsync(ct);

        var payments = await db.Payments.AsNoTracking()
            .Where(p => p.BillId == bill.Id)
            .OrderBy(p => p.CreatedAt).ThenBy(p => p.Id)
            .ToListAsync(ct);
        // The category names are resolved from the payments loaded just above, so this call has to
        // come after that query.
        var categoryNames = await CategoryNamesAsync(payments, ct);

        // Installment parts — the chargeable dividends of the bill — with
        // their assignments.
        var parts = await db.BillSplitParts.AsNoTracking()
            .Where(p => p.BillId == bill.Id)
            .OrderBy(p => p.CreatedAt).ThenBy(p => p.Id)
            .ToListAsync(ct);
        // Every part's payer id is added whatever the payer's kind, so payers of any kind can get
        // a name if the directory has one.
        ids = ids.Concat(parts.Select(p => p.Payer.Id));
        var names = await staff.NamesAsync(ids, ct);
        // The ids are turned into a list so that Contains can be translated into a SQL IN filter;
        // with no parts the filter matches no links.
        var partIds = parts.Select(p => p.Id).ToList();
        var links = await db.BillSplitPartLines.AsNoTracking()
            .Where(l => partIds.Contains(l.BillSplitPartId))
            .ToListAsync(ct);
        // Maps each line id to its index, e.g. lines A, B, C give A→0, B→1, C→2; a link to a line
        // missing from this map is later given int.MaxValue so it orders after all known lines.
        var linePosition = lines
            .Select((line, i) => (line.Id, i))
            .ToDictionary(x => x.Id, x => x.i);
        // Keyed by split part id; each entry supplies the payment id, method and paid time that
        // are used for the part's paid-by data and its accrual lookup.
        var paidByPart = BillingService.PaidByPart(payments);
        var charges = await db.PaymentCharges.AsNoTracking()
            .Where(c => c.BillId == bill.Id)
            .OrderBy(c => c.CreatedAt).ThenBy(c => c.Id)
            .ToListAsync(ct);
        // Only the distinct category ids actually used by the charges are queried, instead of the
        // whole category table.
        var chargeCategoryIds = charges.Select(c => c.PaymentCategoryId).Distinct().ToList();
        // With no charges the query is skipped entirely; a charge whose category is not found
        // shows "—" as its name.
        var chargeCategories = chargeCategoryIds.Count == 0
            ? new Dictionary<Guid, string>()
            : await db.PaymentCategories.AsNoTracking()
                .Where(c => chargeCategoryIds.Contains(c.Id))
                .ToDictionaryAsync(c => c.Id, c => c.Name, ct);
        // Keyed by charge id, so two payments pointing at the same charge would make ToDictionary
        // throw.
        var paymentOfCharge = payments
            .Where(p => p.CategoryChargeId != null)
            .ToDictionary(p => p.CategoryChargeId!.Value, p => p.Id);

        // For each part the accrual amount is 0 when no accrual matches its payment, and its actor
        // is set only when that accrual's user also resolved to a name. Links are filtered per
        // part by scanning the whole link list. A payment is flagged as a category charge whenever
        // its CategoryChargeId is set, and adjustment actors carry no name.
        return new BillResponse(
            bill.Id,
            bill.ServiceSessionId,
            bill.Status.ToWire(),
            bill.SubtotalCents,
            bill.ItemDiscountCents,
            bill.BillDiscountCents,
            bill.SurchargeCents,
            bill.ServiceFeeRate,
            bill.ServiceFeeCents,
            bill.CouvertCents,
            bill.CouvertUnitCents,
            bill.CouvertPeople,
            bill.CouvertExemptPeople,
            bill.CouvertWaived,
            bill.CouvertAttraction,
            bill.TotalCents,
            bill.PaidCents,
            bill.RefundedCents,
            bill.BalanceCents,
            bill.IssuedAt,
            bill.ClosedAt,
            waiterId,
            waiterId is null ? null : names.GetValueOrDefault(waiterId.Value),
            lines.Select(l => new BillLineResponse(
                l.Id,
                l.Name,
                l.UnitCents,
                l.Quantity,
                l.DiscountCents,
                l.IsTreat,
                l.VatRate,
                l.VatInclusive,
                l.UserId)).ToList(),
            adjustments.Select(a => new AdjustmentResponse(
                a.Id,
                a.Kind.ToWire(),
                a.Mode.ToWire(),
                a.Value,
                a.AmountCents,
                a.Reason,
                new ActorResponse(a.CreatedBy, null),
                a.CreatedAt)).ToList(),
            parts.Select(p => new SplitPartResponse(
                p.Id,
                p.Label,
                p.AmountCents,
                p.SubtotalCents,
                p.ItemDiscountCents,
                p.BillDiscountCents,
                p.SurchargeCents,
                p.ServiceFeeCents,
                p.CouvertCents,
                p.VatCents,
                new ActorResponse(p.Payer.Kind.ToWire(), p.Payer.Id, names.GetValueOrDefault(p.Payer.Id)),
                links.Where(l => l.BillSplitPartId == p.Id)
                    .Select(l => new SplitPartLineResponse(
                        l.BillLineId,
                        l.SubtotalUnitCents,
                        l.ItemDiscountUnitCents,
                        linePosition.GetValueOrDefault(l.BillLineId, int.MaxValue),
                        l.ServiceFeeUnitCents,
                        l.CouvertPeople,
                        l.VatUnitCents)).ToList(),
                new AccrualResponse(
                    accruals.TryGetValue(
                        paidByPart.TryGetValue(p.Id, out var paid) ? paid.PaymentId : default,
                        out var accrual) ? accrual.AmountCents : 0,
                    accrual is not null && names.TryGetValue(accrual.UserId, out var waiter)
                        ? new ActorResponse(accrual.UserId, waiter)
                        : null),
                p.CreatedAt,
                paidByPart.TryGetValue(p.Id, out var part)
                    ? new PaidByPartResponse(part.PaymentId, part.Method, part.PaidAt)
                    : null)).ToList(),
            payments.Select(p => new PaymentResponse(
                p.Id,
                p.BillSplitPartId,
                p.Method.ToWire(),
                p.AmountCents,
                p.Reference,
                p.CreatedAt,
                p.CategoryChargeId is not null,
                p.CardCommissionRate,
                p.CardSurchargeCents)).ToList(),
            charges.Select(c => new PaymentChargeResponse(
                c.Id,
                c.PaymentId,
                c.PaymentCategoryId,
                chargeCategories.GetValueOrDefault(c.PaymentCategoryId, "—"),
                c.AmountCents)).ToList());
    }
}
