using Microsoft.EntityFrameworkCore;
using Solretor.Api.Modules.Payments;
using Solretor.Api.Modules.Printing;
using Solretor.Api.Shared;
using Solretor.Contracts;
using Solretor.ServiceDefaults;
using Money = Solretor.ServiceDefaults.Money;

namespace Solretor.Api.Modules.Billing;

public sealed partial class BillingService
{
    /// <summary>
    /// Closes the bill. The total is recomputed against the current lines, and
    /// the bill must carry no waiting charge and no balance either way. Closing
    /// also closes the settled session and queues the receipt at the register
    /// that took the last payment, or else at the current operator's register.
    /// </summary>
    /// <exception cref="NotFoundException">The bill does not exist.</exception>
    /// <exception cref="BusinessRuleException">The bill changed, has an open balance or was overpaid.</exception>
    public Task<BillResponse> CloseAsync(Guid billId, CancellationToken ct) =>
        InTransactionAsync(async token =>
        {
            // The session id is read without tracking so the session can be locked before the
            // bill, keeping the lock order the same as other session operations.
            var sessionId = await db.Bills.AsNoTracking()
                .Where(b => b.Id == billId)
                .Select(b => b.ServiceSessionId)
                .FirstOrDefaultAsync(token)
                ?? throw NotFoundException.Of("Conta", billId);
            var session = await sessions.LoadForUpdateAsync(sessionId, token);
            var bill = await LoadOpenForUpdateAsync(billId, token);

            // The total the pre-bill showed must still hold once the lines are rebuilt.
            await RecalculateAsync(bill, token);
            // The first recalculation sets the baseline from the lines as the pre-bill left them,
            // so any item posted or cancelled since then shows up as a different total after the
            // rebuild.
            var totalBefore = bill.TotalCents;
            await RebuildLinesAsync(bill, session.Id, token);
            await RecalculateAsync(bill, token);
            if (bill.TotalCents != totalBefore)
                throw new BusinessRuleException("bill_outdated",
                    "Itens foram lançados ou cancelados depois da pré-conta: atualize a conta antes de fechar.");

            // A pending charge could still change the paid amount, so it is refused before the
            // balance is trusted.
            await RequireNoWaitingChargeAsync(bill, "fechar a conta", token);
            if (bill.BalanceCents > 0)
                throw new BusinessRuleException("outstanding_balance",
                    $"A conta tem saldo em aberto de {Money.OfCents(bill.BalanceCents).Display()}.");
            // A negative balance means overpayment; it is refused instead of being closed with
            // money to give back.
            if (bill.BalanceCents < 0)
                throw new BusinessRuleException("outstanding_balance",
                    $"A conta recebeu {Money.OfCents(-bill.BalanceCents).Display()} a mais que o total: estorne a diferença antes de fechar.");

            // The payload is built before the status changes, so the receipt reflects the bill as
            // it was settled.
            var payload = await PrintPayloadAsync(bill, session, true, token);
            bill.Status = BillStatus.Closed;
            bill.ClosedAt = clock.GetUtcNow();
            await sessions.CloseSettledAsync(session, token);

            // The receipt prints at the register of the latest payment's cash session.
            var cashSessionId = await db.Payments.AsNoTracking()
                .Where(p => p.BillId == bill.Id && p.Status != PaymentStatus.Voided && p.CashSessionId != null)
                .OrderByDescending(p => p.CreatedAt)
                .Select(p => p.CashSessionId)
                .FirstOrDefaultAsync(token);
            // Voided payments and payments without a cash session are skipped; when none remain,
            // the receipt goes to the current operator's register.
            await printQueue.EnqueueAsync(bill.OrganizationId, bill.RestaurantUnitId, PrintDocumentType.Receipt, null,
                Aggregate, bill.Id, payload, token,
                await registers.RegisterOfSessionAsync(cashSessionId, token)
                    ?? await registers.RegisterOfCurrentOperatorAsync(token));

            // Fiscal recording and fee accrual run inside the same transaction, so a failure in
            // either also undoes the closing.
            await fiscal.RecordForBillAsync(bill, token);
            await serviceFees.AccrueAsync(bill, token);
            audit.Record("CLOSE", Aggregate, bill.Id, null, null, new { bill.TotalCents, bill.PaidCents });
            Publish(bill, "bill.closed");
            Telemetry.BillsClosed.Add(1);
            return await ToResponseAsync(bill, token);
        }, ct);
}
