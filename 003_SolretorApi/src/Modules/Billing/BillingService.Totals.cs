using Solretor.Api.Infrastructure;
using Solretor.Api.Modules.Payments;
using Solretor.Api.Modules.Printing;
using Solretor.Api.Modules.Service;
using Solretor.Api.Shared;
using Solretor.Contracts;
using Solretor.ServiceDefaults;
using Microsoft.EntityFrameworkCore;

namespace Solretor.Api.Modules.Billing;

/// <summary>
/// The engine of the bill: <b>any change to the lines requires recalculation</b>. The total,
/// split settlement and balance are always a consequence of the lines and adjustments.
///
/// <para>The order of the arithmetic, expressed with <see cref="Money"/>:</para>
/// <code>
///   item discount → bill discount → surcharge   (over the subtotal)
///                                 ↓
///                     service fee + couvert
///                                 ↓
///                               total
///                                 ↓
///                      balance = total − Σ payments
/// </code>
/// Payments <i>already made</i> pull the balance; they do not re-enter the calculation of the total.
/// </summary>
public sealed partial class BillingService
{
    /// <summary>
    /// Recomputes the whole bill from the lines. Called after every mutation that changes
    /// what the customer owes.
    /// </summary>
    public async Task RecalculateAsync(Bill bill, CancellationToken ct)
    {
        // Pending changes are saved first because the queries below read with AsNoTracking
        // straight from the database, and unsaved line or adjustment edits would otherwise be
        // missed.
        await db.SaveChangesAsync(ct);

        var subtotal = Money.Zero;
        var itemDiscount = Money.Zero;
        // Each line contributes unit price times quantity; its discount is summed separately so it
        // can be reported apart from the bill-level discount.
        var parts = await db.BillLines.AsNoTracking().Where(l => l.BillId == bill.Id).ToListAsync(ct);
        foreach (var item in parts)
        {
            var unit = Money.OfCents(item.UnitPriceCents);
            subtotal = subtotal.Plus(unit.Times(item.Quantity));
            itemDiscount = itemDiscount.Plus(Money.OfCents(item.DiscountCents));
        }

        // Adjustments without a line: bill-level discount and surcharge.
        // Couvert has its own charge (CouvertService.ChargeOf); a typed couvert
        // adjustment is ignored to avoid counting the same charge twice.
        var billDiscount = Money.Zero;
        var surcharge = Money.Zero;
        var adjustments = await db.BillAdjustments.AsNoTracking().Where(a => a.BillId == bill.Id).ToListAsync(ct);
        foreach (var adj in adjustments)
        {
            switch (adj.Kind)
            {
                case AdjustmentKind.Discount:    billDiscount = billDiscount.Plus(Money.OfCents(adj.AmountCents)); break;
                case AdjustmentKind.Surcharge:   surcharge = surcharge.Plus(Money.OfCents(adj.AmountCents)); break;
                // ServiceFee is informed per waiter when closing (ApplyServiceFee), not as
                // a bill adjustment — recalculation keeps that direct channel.
                case AdjustmentKind.ServiceFee:  break;
            }
        }

        // Order matters: item and bill discounts come off before the surcharge is added, and the
        // result is clamped so discounts larger than the subtotal give a zero base rather than a
        // negative one. Example: 10000 subtotal, 3000 item discount, 8000 bill discount, 500
        // surcharge gives -500, clamped to 0.
        var discountedBase = subtotal.Minus(itemDiscount).Minus(billDiscount).Plus(surcharge).ClampAtZero();

        // Service fee over the discounted base, plus the couvert charge.
        var serviceFee = discountedBase.ApplyRate(bill.ServiceFeeRate);
        // The couvert charge stays outside the discounted base, so neither discounts nor the
        // service fee rate ever touch it.
        var couvertCharge = Money.OfCents(Couvert.CouvertService.ChargeOf(bill));
        var total = discountedBase.Plus(serviceFee).Plus(couvertCharge);

        // Voided payments are dropped here once, so paid, refunded, balance and per-part
        // settlement all see the same set.
        var payments = await db.Payments.AsNoTracking()
            .Where(p => p.BillId == bill.Id && p.Status != PaymentStatus.Voided)
            .ToListAsync(ct);
        var confirmed = payments.Aggregate(Money.Zero, (acc, p) => acc.Plus(Money.OfCents(p.NetCents)));
        var refunded = payments.Aggregate(Money.Zero, (acc, p) => acc.Plus(Money.OfCents(p.RefundedCents)));

        bill.SubtotalCents = subtotal.Cents;
        bill.ItemDiscountCents = itemDiscount.Cents;
        bill.BillDiscountCents = billDiscount.Cents;
        bill.SurchargeCents = surcharge.Cents;
        bill.ServiceFeeCents = serviceFee.Cents;
        bill.CouvertCents = couvertCharge.Cents;
        bill.TotalCents = total.Cents;
        bill.PaidCents = confirmed.Cents;
        bill.RefundedCents = refunded.Cents;
        // Balance subtracts only net paid, not refunds, and can go negative when payments exceed a
        // total that later dropped; nothing here clamps it.
        bill.BalanceCents = Money.OfCents(bill.TotalCents).Minus(confirmed).Cents;

        // Settled per split part, off the non-voided payments that name it.
        var paidByPart = PaidByPart(payments);
        // This query is tracked, unlike the others, so the Settled flags set below are persisted
        // by the caller's next save.
        var splitParts = await db.BillSplitParts.Where(p => p.BillId == bill.Id).ToListAsync(ct);
        foreach (var part in splitParts)
            part.Settled = paidByPart.GetValueOrDefault(part.Id) >= part.AmountCents;
    }

    /// <summary>
    /// Net value <i>actually paid</i> per split part, given the payments already in memory.
    /// Voided charges are excluded. A payment that does not declare its part does not count.
    /// </summary>
    private static Dictionary<Guid, long> PaidByPart(IEnumerable<Payments.Payment> payments) =>
        payments.Where(p => p.BillSplitPartId is not null && p.Status != PaymentStatus.Voided)
            .GroupBy(p => p.BillSplitPartId!.Value)
            .ToDictionary(g => g.Key, g => g.Aggregate(Money.Zero, (acc, p) => acc.Plus(Money.OfCents(p.NetCents))).Cents);

    /// <summary>Couvert policy footnote (CouvertSettings.printNotice) for receipts.</summary>
    private async Task<string?> CouvertNoticeAsync(Bill bill, CancellationToken ct)
    {
        var settings = await db.CouvertSettings.AsNoTracking()
            .FirstOrDefaultAsync(c => c.RestaurantUnitId == bill.RestaurantUnitId, ct);
        // A missing settings row and a row with PrintNotice off both produce no notice.
        if (settings is not { PrintNotice: true }) return null;

        var lines = new List<string> { "Couvert artístico por pessoa." };
        if (settings.ExemptChildrenMaxAge is { } age)
            lines.Add($"Isento para crianças até {age} anos.");
        if (settings.ExemptAfter is { } after)
            lines.Add($"Isento para quem chega depois das {after:HH\\:mm}.");

        // Sentences are joined with single spaces into one footnote line.
        return string.Join(" ", lines);
    }

    /// <summary>
    /// Queue the bill for synchronization with the client.
    /// </summary>
    public void Publish(Bill bill, string eventType) =>
        outbox.Record(bill.OrganizationId, bill.RestaurantUnitId, Aggregate, bill.Id, eventType, new
        {
            bill.Id,
            serviceSessionId = bill.ServiceSessionId,
            status = bill.Status.ToWire(),
            totalCents = bill.TotalCents,
            balanceCents = bill.BalanceCents,
        });

    /// <summary>Names of the payment categories used by the given payments, by category id.</summary>
    private async Task<Dictionary<Guid, string>> CategoryNamesAsync(IEnumerable<Payments.Payment> payments, CancellationToken ct)
    {
        var ids = payments
            .Where(p => p.PaymentCategoryId != null)
            .Select(p => p.PaymentCategoryId!.Value)
            .Distinct()
            .ToList();
        // An empty list returns early, skipping a database round trip for bills without
        // categorised payments.
        if (ids.Count == 0) return [];

        return await db.PaymentCategories.AsNoTracking()
            .Where(c => ids.Contains(c.Id))
            .ToDictionaryAsync(c => c.Id, c => c.Name, ct);
    }

    /// <summary>Display name of the charge provider, or <c>null</c> when it has none.</summary>
    private static string? ProviderName(ChargeProvider provider) => provider switch
    {
        ChargeProvider.PixQr => "Pix QR",
        ChargeProvider.Simulator => "Simulador",
        ChargeProvider.Cielo => "Cielo LIO",
        ChargeProvider.PixSimulator => "Banco simulado",
        ChargeProvider.BancoDoBrasil => "Banco do Brasil",
        ChargeProvider.Stone => "Stone",
        _ => null,
    };
}
