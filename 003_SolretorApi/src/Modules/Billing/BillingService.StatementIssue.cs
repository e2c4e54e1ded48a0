/*
 * Builds a partial consumption statement for a service session that is still open. The session is
 * loaded and checked against the caller's organization and unit, and its billable order items
 * become priced lines in creation order. The subtotal of those lines drives the unit's service
 * fee. An in-memory Bill is passed to the couvert service so its charge can be read back. The
 * currently attached table labels and a UTC print time complete the response.
 */
using Microsoft.EntityFrameworkCore;
using Solretor.Api.Modules.Couvert;
using Solretor.Api.Modules.Ordering;
using Solretor.Api.Modules.Restaurant;
using Solretor.Api.Modules.Service;
using Solretor.Api.Modules.Tenancy;
using Solretor.Contracts;
using Solretor.ServiceDefaults;

namespace Solretor.Api.Modules.Billing;

public sealed partial class BillingService
{
  public async Task<ConsumptionStatementResponse> IssueAsync(Guid sessionId, CancellationToken ct)
  {
    var session = await db.ServiceSessions.AsNoTracking().FirstOrDefaultAsync(s => s.Id == sessionId, ct)
        ?? throw NotFoundException.Of("Atendimento", sessionId);
    // Tenancy checks run after the lookup, so an unknown id reports not found rather than a
    // tenancy failure.
    tenant.RequireSameOrganization(session.OrganizationId);
    tenant.RequireSameUnit(session.RestaurantUnitId);
    if (session.Status is ServiceSessionStatus.Closed or ServiceSessionStatus.Cancelled)
      throw new ConflictException("session_not_open", "O atendimento já foi encerrado; o extrato parcial vale enquanto a mesa está aberta.");

    // Every order item from placed to delivered bills; drafts and canceled lines don't.
    var items = await db.OrderItems.AsNoTracking()
        .Join(db.CustomerOrders.AsNoTracking(), item => item.OrderId, order => order.Id, (item, order) => new { item, order })
        .Where(x => x.order.ServiceSessionId == sessionId && x.item.Status != OrderStatus.Draft && x.item.Status != OrderStatus.Cancelled)
        .OrderBy(x => x.item.CreatedAt).ThenBy(x => x.item.Id)
        .Select(x => x.item)
        .ToListAsync(ct);
    var lines = items.Select(item =>
    {
      // A variation is appended in parentheses, so product "Pizza" with variation "Large" prints
      // as "Pizza (Large)".
      var name = item.VariationName is null ? item.ProductName : $"{item.ProductName} ({item.VariationName})";
      // Modifiers are priced per unit before multiplying. For example, 2500 + 300 = 2800 cents at
      // quantity 2 gives a 5600 line total.
      var unit = Money.OfCents(item.UnitPriceCents).Plus(Money.OfCents(item.ModifiersPriceCents));
      return new StatementLineResponse(
          name, item.Quantity, unit.Cents,
          unit.Times(item.Quantity).Cents,
          Pending: item.Status != OrderStatus.Delivered);
    }).ToList();
    // The subtotal starts from zero, so a session with no billable items yields a zero subtotal
    // and fee.
    var subtotal = lines.Aggregate(Money.Zero, (total, line) => total.Plus(Money.OfCents(line.TotalCents)));

    var unitRow = await db.RestaurantUnits.AsNoTracking()
        .FirstAsync(u => u.Id == session.RestaurantUnitId, ct);
    // The fee rate applies to the item subtotal only; couvert is added afterwards and carries no
    // fee.
    var serviceFee = subtotal.ApplyRate(unitRow.ServiceFeeRate);
    var bill = new Bill
    {
      OrganizationId = session.OrganizationId,
      RestaurantUnitId = session.RestaurantUnitId,
      ServiceSessionId = session.Id,
    };
    await couvert.ApplyOnIssueAsync(bill, session, ct);
    // ChargeOf reads the bill only after ApplyOnIssueAsync has filled it, so this order must hold.
    var couvertCharge = Money.OfCents(CouvertService.ChargeOf(bill));

    // Released tables are excluded, and labels follow the order in which tables joined the
    // session.
    var attached = await db.ServiceSessionTables.AsNoTracking()
        .Join(db.RestaurantTables.AsNoTracking(), link => link.RestaurantTableId, table => table.Id, (link, table) => new { link, table })
        .Where(x => x.link.ServiceSessionId == sessionId && x.link.ReleasedAt == null)
        .OrderBy(x => x.link.JoinedAt)
        .Select(x => x.table.Label)
        .ToListAsync(ct);

    var statement = new ConsumptionStatementResponse(
        ServiceSessionId: session.Id,
        SessionCode: session.Code,
        Tables: attached,
        GuestCount: session.GuestCount,
        OpenedAt: session.OpenedAt,
        PrintedAt: time.GetUtcNow(),
        Lines: lines,
        SubtotalCents: subtotal.Cents,
        ServiceFeeRate: unitRow.ServiceFeeRate,
        ServiceFeeCents: serviceFee.Cents,
        CouvertCents: couvertCharge.Cents,
        CouvertAttraction: bill.CouvertAttraction,
        TotalCents: subtotal.Plus(serviceFee).Plus(couvertCharge).Cents,
        false);
    await unitOfWork
        .RunAsync<bool>(_ => Task.FromResult(true), ct);
    return statement;
  }
}
