using Solretor.Api.Modules.Ordering;
using Solretor.Api.Modules.Payments;
using Solretor.Api.Modules.Service;
using Solretor.Api.Shared;
using Solretor.Contracts;
using Solretor.ServiceDefaults;
using Microsoft.EntityFrameworkCore;

namespace Solretor.Api.Modules.Billing;

/// <summary>
/// The bill's lines from the session's orders, and the bill as it leaves the server: the wire
/// response, the printed pre-bill and receipt, and the printed consumption statement.
/// </summary>
public sealed partial class BillingService
{
    /// <summary>
    /// Brings the bill's lines in line with the session's order items: one line per item sent to
    /// production, in any status from submitted to delivered. Drafts and cancelled items have no
    /// line, and lines of items gone from the session are dropped.
    /// </summary>
    /// <returns>Whether any line was added, changed or removed.</returns>
    private async Task<bool> RebuildLinesAsync(Bill bill, Guid sessionId, CancellationToken ct)
    {
        var items = await db.OrderItems.AsNoTracking()
            .Join(db.CustomerOrders.AsNoTracking(), item => item.OrderId, order => order.Id,
                (item, order) => new { item, order })
            .Where(x => x.order.ServiceSessionId == sessionId)
            .OrderBy(x => x.item.CreatedAt)
            .ThenBy(x => x.item.Id)
            .Select(x => x.item)
            .ToListAsync(ct);
        var lines = (await db.BillLines
                .Where(l => l.BillId == bill.Id)
                .ToListAsync(ct))
            .ToDictionary(l => l.OrderItemId);

        var now = time.GetUtcNow();
        foreach (var item in items)
        {
            // Taking each matched line out of the dictionary leaves only lines whose order item is
            // no longer in the session; those are deleted after the loop.
            lines.Remove(item.Id, out var line);

            // A draft was never sent and a cancelled item is no longer consumption.
            if (item.Status is OrderStatus.Draft or OrderStatus.Cancelled)
            {
                if (line is not null) db.BillLines.Remove(line);
                continue;
            }

            if (line is null)
            {
                line = new BillLine
                {
                    Id = Guid.CreateVersion7(),
                    OrganizationId = bill.OrganizationId,
                    BillId = bill.Id,
                    OrderItemId = item.Id,
                    CreatedAt = now,
                };
                db.BillLines.Add(line);
            }

            line.TabId = item.TabId;
            line.ProductId = item.ProductId;
            line.Description = item.VariationName is null
                ? item.ProductName
                : $"{item.ProductName} ({item.VariationName})";
            line.Quantity = item.Quantity;
            line.UnitPriceCents = Money.OfCents(item.UnitPriceCents).Plus(
                Money.OfCents(item.ModifiersPriceCents)).Cents;
            // Discount is kept from the existing line and taken off after multiplying, e.g. 1250 ×
            // 2 − 300 = 2200 cents.
            line.TotalCents = Money.OfCents(line.UnitPriceCents)
                .Times(line.Quantity)
                .Minus(Money.OfCents(line.DiscountCents)).Cents;
        }

        db.BillLines.RemoveRange(lines.Values);
        // DetectChanges runs first so property edits on tracked lines show as Modified; assigning
        // an equal value leaves an entry Unchanged, so a rebuild with nothing new reports false.
        db.ChangeTracker.DetectChanges();
        return db.ChangeTracker.Entries<BillLine>()
            .Any(e => e.State is EntityState.Added or EntityState.Modified or EntityState.Deleted);
    }

    /// <summary>
    /// The payload of the pre-bill and of the receipt: the bill's full view, with the payments only
    /// on the receipt (<paramref name="final"/>).
    /// </summary>
    private async Task<object> PrintPayloadAsync(Bill bill, ServiceSession session, bool final, CancellationToken ct) =>
        (await BuildPaymentViewAsync(session, bill, withPayments: final, ct))!;

    /// <summary>
    /// Prints the consumption statement of an open session at the operator's register: the partial
    /// statement of <see cref="IssueAsync"/>, which the table keeps checking while it stays open.
    /// </summary>
    public async Task<ConsumptionStatementResponse> StatementAsync(Guid sessionId, CancellationToken ct)
    {
        // IssueAsync already checked that the session belongs to the caller's organization and unit.
        var statement = await IssueAsync(sessionId, ct);
        await unitOfWork.RunAsync(async token =>
        {
            await print.EnqueueAsync(tenant.OrganizationId, tenant.UnitId,
                Printing.PrintDocumentType.ConsumptionStatement, null, ServiceSessionService.Aggregate, sessionId,
                statement, token, cashRegisterId: await cash.RegisterOfCurrentOperatorAsync(token));
            return true;
        }, ct);
        return statement;
    }

    /// <summary>
    /// Saves the pending changes, then returns the full picture of the bill: its lines, adjustments,
    /// split parts with their lines, payments with the waiter's service fee, and charges with their
    /// categories and the payment each one became.
    /// </summary>
    public async Task<BillResponse> ToResponseAsync(Bill bill, CancellationToken ct)
    {
        // Pending changes must reach the database first, because every read below is an untracked
        // query and would otherwise miss them.
        await db.SaveChangesAsync(ct);
        var waiterId = await db.ServiceSessions.AsNoTracking()
            .Where(s => s.Id == bill.ServiceSessionId)
            .Select(s => (Guid?)s.WaiterUserId)
            .FirstOrDefaultAsync(ct);

        // Ascending service order; split-part line ids are listed in this order too.
        var lines = await OrderedLinesAsync(bill.Id, false, ct);
        var adjustments = await db.BillAdjustments.AsNoTracking()
            .Where(a => a.BillId == bill.Id)
            .OrderBy(a => a.CreatedAt).ThenBy(a => a.Id)
            .ToListAsync(ct);

        // Ordered by creation time, with Id as a tie-break, so equal timestamps still give a stable
        // order. Voided payments are listed too, with their status.
        var payments = await db.Payments.AsNoTracking()
            .Where(p => p.BillId == bill.Id)
            .OrderBy(p => p.CreatedAt).ThenBy(p => p.Id)
            .ToListAsync(ct);
        var categoryNames = await CategoryNamesAsync(payments, ct);

        // The service fee standing on each payment (its accrual less any reversal), and the waiter
        // it was accrued to.
        var feeEntries = await db.ServiceFeeEntries.AsNoTracking()
            .Where(e => e.BillId == bill.Id && e.PaymentId != null && e.Kind != ServiceFeeEntryKind.Payout)
            .ToListAsync(ct);
        var fees = feeEntries.GroupBy(e => e.PaymentId!.Value).ToDictionary(g => g.Key, g => (
            Cents: g.Aggregate(Money.Zero, (total, e) => total.Plus(Money.OfCents(e.AmountCents))).Cents,
            Waiter: g.First().WaiterUserId));

        // The name lookup covers the fee owners plus the waiter of the session.
        var ids = fees.Values.Select(f => f.Waiter);
        if (waiterId is { } waiterUserId)
            ids = ids.Append(waiterUserId);
        var names = await staff.NamesAsync(ids, ct);

        var parts = await db.BillSplitParts.AsNoTracking()
            .Where(p => p.BillId == bill.Id)
            .OrderBy(p => p.CreatedAt).ThenBy(p => p.Id)
            .ToListAsync(ct);
        // Materialised to a list so that Contains is translated into a single SQL membership test.
        var partIds = parts.Select(p => p.Id).ToList();
        var links = await db.BillSplitPartLines.AsNoTracking()
            .Where(l => partIds.Contains(l.BillSplitPartId))
            .ToListAsync(ct);
        // A link whose line is not among the bill's lines sorts after every known line.
        var linePosition = lines
            .Select((line, i) => (line.Id, i))
            .ToDictionary(x => x.Id, x => x.i);
        var paidByPart = PaidByPart(payments);

        var charges = await db.PaymentCharges.AsNoTracking()
            .Where(c => c.BillId == bill.Id)
            .OrderBy(c => c.CreatedAt).ThenBy(c => c.Id)
            .ToListAsync(ct);
        // With no charges, the category lookup is skipped. A charge whose category has no name in
        // the map is shown as "—".
        var chargeCategoryIds = charges.Select(c => c.PaymentCategoryId).Distinct().ToList();
        var chargeCategories = chargeCategoryIds.Count == 0
            ? new Dictionary<Guid, string>()
            : await db.PaymentCategories.AsNoTracking()
                .Where(c => chargeCategoryIds.Contains(c.Id))
                .ToDictionaryAsync(c => c.Id, c => c.Name, ct);
        // The payment an approved charge became; the payment names its charge.
        var paymentOfCharge = payments
            .Where(p => p.PaymentChargeId != null)
            .GroupBy(p => p.PaymentChargeId!.Value)
            .ToDictionary(g => g.Key, g => g.First().Id);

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
            // Null when the bill carries no couvert; the desktop reads it that way.
            bill.CouvertAttraction!,
            bill.TotalCents,
            bill.PaidCents,
            bill.RefundedCents,
            bill.BalanceCents,
            bill.IssuedAt,
            bill.ClosedAt,
            waiterId,
            waiterId is { } waiter ? names.GetValueOrDefault(waiter, "—") : "—",
            lines.Select(l => new BillLineResponse(
                l.Id, l.OrderItemId, l.TabId, l.Description, l.Quantity,
                l.UnitPriceCents, l.DiscountCents, l.TotalCents)).ToList(),
            adjustments.Select(a => new AdjustmentResponse(
                a.Id, a.Kind.ToWire(), a.AmountCents, a.Rate, a.Reason, a.CreatedAt)).ToList(),
            parts.Select(p =>
            {
                var paid = paidByPart.GetValueOrDefault(p.Id);
                return new SplitPartResponse(
                    p.Id,
                    p.Method.ToWire(),
                    p.Label,
                    p.TabId,
                    p.AmountCents,
                    paid,
                    p.Settled,
                    links.Where(l => l.BillSplitPartId == p.Id)
                        .OrderBy(l => linePosition.GetValueOrDefault(l.BillLineId, int.MaxValue))
                        .Select(l => l.BillLineId)
                        .ToList(),
                    Money.OfCents(p.AmountCents).Minus(Money.OfCents(paid)).Cents);
            }).ToList(),
            payments.Select(p =>
            {
                var fee = fees.TryGetValue(p.Id, out var found) ? found : ((long Cents, Guid Waiter)?)null;
                return new PaymentResponse(
                    p.Id,
                    p.Method.ToWire(),
                    p.Status.ToWire(),
                    p.BillSplitPartId,
                    fee?.Cents,
                    fee?.Waiter,
                    fee is { } owner ? names.GetValueOrDefault(owner.Waiter) : null,
                    p.AmountCents,
                    p.TenderedCents,
                    p.ChangeCents,
                    p.RefundedCents,
                    p.Reference,
                    p.CreatedAt,
                    // A voided payment has nothing left to refund.
                    p.Status == PaymentStatus.Voided ? 0 : p.NetCents,
                    p.PaymentCategoryId,
                    p.PaymentCategoryId is { } category ? categoryNames.GetValueOrDefault(category) : null,
                    p.CardBrand,
                    p.AuthorizationCode,
                    p.Nsu,
                    p.Integrated,
                    p.PaymentChargeId,
                    p.AcquirerCnpj,
                    p.TerminalId);
            }).ToList(),
            charges.Select(c => new PaymentChargeResponse(
                c.Id,
                c.BillId,
                c.BillSplitPartId,
                c.IsPixQr ? ChargeChannels.PixQr : ChargeChannels.Terminal,
                c.Provider.ToWire(),
                ProviderName(c.Provider) ?? c.Provider.ToWire(),
                c.Method.ToWire(),
                c.PaymentCategoryId,
                chargeCategories.GetValueOrDefault(c.PaymentCategoryId, "—"),
                c.Status.ToWire(),
                c.AmountCents,
                c.Reference,
                c.QrPayload,
                // The QR is drawn only while the customer can still pay it.
                c.IsPending && c.QrPayload is { } qr ? PixCode.Modules(qr) : null,
                c.Detail ?? "",
                c.CardBrand,
                c.AuthorizationCode,
                c.Nsu,
                paymentOfCharge.TryGetValue(c.Id, out var paymentId) ? paymentId : null,
                c.CreatedAt,
                c.ExpiresAt,
                c.CompletedAt)).ToList());
    }
}
