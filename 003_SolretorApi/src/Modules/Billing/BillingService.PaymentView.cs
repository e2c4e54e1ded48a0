/*
 * Builds the read-only payment view of a bill for a service session: the session's current table
 * labels, the bill lines in the order their items were created, money totals, an optional couvert
 * block and, on request, the non-void payments. BuildPaymentViewAsync saves pending changes first,
 * then runs untracked queries, taking its lines from OrderedLinesAsync. The result is an anonymous
 * object, so its property names are the view's shape.
 */
using Solretor.Api.Modules.Ordering;
using Solretor.Api.Modules.Payments;
using Solretor.Api.Modules.Restaurant;
using Solretor.Api.Modules.Service;
using Solretor.Api.Shared;
using Solretor.ServiceDefaults;
using Microsoft.EntityFrameworkCore;

namespace Solretor.Api.Modules.Billing;

public sealed partial class BillingService
{
    /// <summary>The bill's lines, joined to their order item and in service order.</summary>
    private async Task<List<BillLine>> OrderedLinesAsync(Guid billId, bool tracked, CancellationToken ct)
    {
        // The tracked flag decides whether the returned lines are change-tracked and can be edited
        // and saved; the join to order items only supplies the sort key, with Id breaking ties
        // between items created at the same moment.
        var lines = from line in tracked ? db.BillLines : db.BillLines.AsNoTracking()
                    join item in db.OrderItems.AsNoTracking() on line.OrderItemId equals item.Id
                    where line.BillId == billId
                    orderby item.CreatedAt, item.Id
                    select line;
        return await lines.ToListAsync(ct);
    }

    /// <summary>The bill's full view: the session's current tables, its lines, totals and couvert.</summary>
    /// <param name="withPayments">Also load the non-void payments, oldest first.</param>
    private async Task<object?> BuildPaymentViewAsync(ServiceSession session, Bill bill, bool withPayments,
        CancellationToken ct)
    {
        // Flushing first lets the untracked queries below see bill and line edits made earlier in
        // the same context.
        await db.SaveChangesAsync(ct);

        // Only links with no ReleasedAt count, so released tables drop out of the view.
        var tables = await (from link in db.ServiceSessionTables.AsNoTracking()
                            join table in db.RestaurantTables.AsNoTracking() on link.RestaurantTableId equals table.Id
                            where link.ServiceSessionId == session.Id && link.ReleasedAt == null
                            orderby link.JoinedAt
                            select table.Label).ToListAsync(ct);

        var lines = await OrderedLinesAsync(bill.Id, false, ct);

        object? paymentsView = null;
        if (withPayments)
        {
            var payments = await db.Payments.AsNoTracking()
                .Where(p => p.BillId == bill.Id && p.Status != PaymentStatus.Voided)
                .OrderBy(p => p.CreatedAt)
                .ToListAsync(ct);
            var categoryNames = await CategoryNamesAsync(payments, ct);
            // A payment with no category, or whose category is absent from the looked-up names,
            // gets a null CategoryName.
            paymentsView = payments.Select(p => new
            {
                Method = p.Method.ToWire(),
                CategoryName = p.PaymentCategoryId is { } category ? categoryNames.GetValueOrDefault(category) : null,
                p.AmountCents,
                p.ChangeCents,
                PaidAt = p.CreatedAt.ToUnixTimeMilliseconds(),
            }).ToList();
        }

        // DiscountCents adds item and bill discounts, e.g. 150 + 300 gives 450. Couvert is null
        // only when it costs nothing and has no attraction, so a zero couvert tied to an
        // attraction still shows.
        return new
        {
            SessionCode = session.Code,
            Tables = tables,
            Lines = lines.Select(l => new { l.Description, l.Quantity, l.UnitPriceCents, l.TotalCents }),
            bill.SubtotalCents,
            DiscountCents = Money.OfCents(bill.ItemDiscountCents).Plus(Money.OfCents(bill.BillDiscountCents)).Cents,
            bill.SurchargeCents,
            bill.ServiceFeeRate,
            bill.ServiceFeeCents,
            Couvert = bill.CouvertCents == 0 && bill.CouvertAttractionId is null
                ? null
                : new
                {
                    Attraction = bill.CouvertAttraction,
                    UnitCents = bill.CouvertUnitCents,
                    People = bill.CouvertPeople,
                    ExemptPeople = bill.CouvertExemptPeople,
                    Waived = bill.CouvertWaived,
                    TotalCents = bill.CouvertCents,
                    Text = await CouvertNoticeAsync(bill, ct),
                },
            bill.TotalCents,
            bill.PaidCents,
            bill.BalanceCents,
            Payments = paymentsView,
        };
    }
}
