/*
 * Builds a read-only consumption statement for a service session and keeps a bill's stored lines
 * in step with that session's order items. Both methods load the session's items by joining them
 * to their orders, sorted by creation time and then item id. The statement sums the lines built by
 * BillingEngine and adds the restaurant's tip. Reconciliation adds, edits and removes tracked
 * BillLine entities without saving them, and reports whether any of them changed.
 */
using Solretor.Api.Modules.Ordering;
using Solretor.Api.Modules.Service;
using Solretor.Api.Modules.Tenancy;
using Solretor.Contracts;
using Solretor.ServiceDefaults;
using Microsoft.EntityFrameworkCore;

namespace Solretor.Api.Modules.Billing;

public sealed partial class BillingService
{
    public async Task<ConsumptionStatementResponse?> GetConsumptionStatementAsync(Guid sessionId,
        CancellationToken ct)
    {
        ServiceSession? session = await _db.Sessions.AsNoTracking()
            .FirstOrDefaultAsync(s => s.Id == sessionId, ct);
        // An unknown session yields null instead of throwing.
        if (session is null) return null;

        // Ties on CreatedAt are broken by Id, so the item order is the same on every call.
        List<OrderItem> items = await _db.OrderItems.AsNoTracking()
            .Join(_db.CustomerOrders.AsNoTracking(), item => item.OrderId, order => order.Id,
                (item, order) => new { item, order })
            .Where(x => x.order.ServiceSessionId == sessionId)
            .OrderBy(x => x.item.CreatedAt)
            .ThenBy(x => x.item.Id)
            .Select(x => x.item)
            .ToListAsync(ct);

        RestaurantUnit? restaurant = await _db.Restaurants.AsNoTracking()
            .FirstOrDefaultAsync(r => r.Id == session.RestaurantUnitId, ct);

        List<string> orderNumbers = await _db.CustomerOrders.AsNoTracking()
            .Where(o => o.ServiceSessionId == sessionId)
            .Select(o => o.OrderNumber)
            .ToListAsync(ct);

        Money subtotal = Money.Zero();
        foreach (OrderLine line in BillingEngine.Lines(items)) subtotal = subtotal.Plus(line.Total);
        // The tip is read in cents and clamped at zero, so a TipAmount of -50 or a missing
        // restaurant both give 0.
        Money tip = restaurant is null
            ? Money.Zero()
            : Money.OfCents(Math.Max(0, restaurant.TipAmount));
        Money grandTotal = subtotal.Plus(tip);

        return new ConsumptionStatementResponse(
            sessionId, orderNumbers, session.StartedAt,
            items.Select(i => new BillOrderItem(i.Id, i.TabId, i.ProductName, i.Quantity)).ToList(),
            BillingEngine.Lines(items),
            subtotal.Cents, tip.Cents, grandTotal.Cents);
    }

    public async Task<bool> ReconcileBillLinesAsync(Guid sessionId, Bill bill, CancellationToken ct)
    {
        var items = await _db.OrderItems.AsNoTracking()
            .Join(_db.CustomerOrders.AsNoTracking(), item => item.OrderId, order => order.Id,
                (item, order) => new { item, order })
            .Where(x => x.order.ServiceSessionId == sessionId)
            .OrderBy(x => x.item.CreatedAt)
            .ThenBy(x => x.item.Id)
            .Select(x => x.item)
            .ToListAsync(ct);
        // This query is tracked so that edits below are detected, and ToDictionary throws if two
        // lines of this bill share an OrderItemId.
        Dictionary<Guid, BillLine> lines = (await _db.BillLines
                .Where(l => l.BillId == bill.Id)
                .ToListAsync(ct))
            .ToDictionary(l => l.OrderItemId);

        foreach (OrderItem item in items)
        {
            // Taking each matched line out of the dictionary leaves behind only lines whose items
            // are no longer in the session, and those are deleted after the loop.
            lines.Remove(item.Id, out BillLine? line);

            // A cancelled item is not part of the consumption any longer.
            if (item.Status == OrderStatus.Cancelled)
            {
                if (line is not null) _db.BillLines.Remove(line);
                continue;
            }

            if (line is null)
            {
                line = new BillLine
                {
                    Id = Guid.CreateVersion7(),
                    OrganizationId = bill.OrganizationId,
                    BillId = bill.Id,
                    OrderItemId = item.Id
                };
                _db.BillLines.Add(line);
            }

            line.TabId = item.TabId;
            line.Description = item.VariationName is null
                ? item.ProductName
                : $"{item.ProductName} ({item.VariationName})";
            line.Quantity = item.Quantity;
            line.UnitPriceCents = Money.OfCents(item.UnitPriceCents).Plus(
                Money.OfCents(item.ModifiersPriceCents)).Cents;
            // The stored discount is kept and subtracted, so a unit price of 450, a quantity of 3
            // and a discount of 100 give a total of 1250.
            line.TotalCents = Money.OfCents(line.UnitPriceCents)
                .Times(line.Quantity)
                .Minus(Money.OfCents(line.DiscountCents)).Cents;
        }

        _db.BillLines.RemoveRange(lines.Values);
        // Changes are detected first so that the property assignments above show up as Modified
        // before the states are checked.
        _db.ChangeTracker.DetectChanges();
        return _db.ChangeTracker.Entries<BillLine>()
            .Any(e => e.State is EntityState.Added or EntityState.Modified or EntityState.Deleted);
    }
}
