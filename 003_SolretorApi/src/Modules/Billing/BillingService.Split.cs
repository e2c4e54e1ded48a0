/*
 * Rebuilds how an open bill is divided into payable parts, using the method named in the request.
 * The bill is loaded for update and recalculated. The rebuild is refused if any split part already
 * has a non-canceled payment or a charge is still waiting. The old parts are then deleted and
 * saved before new ones are made from the open balance. Every split method sends its parts through
 * the local Add helper, which keeps them in a list and stages them in the context. The bill is
 * recalculated again before "bill.updated" is published and the response is built.
 */
using System.Text.Json.Nodes;
using Microsoft.EntityFrameworkCore;
using Solretor.Api.Modules.Attendance;
using Solretor.Api.Modules.Catalog;
using Solretor.Api.Modules.Printing;
using Solretor.Api.Modules.Processing;
using Solretor.Api.Modules.Service;
using Solretor.Api.Modules.Fiscal;
using Solretor.Api.Modules.Payments;
using Solretor.Api.Modules.Purchasing;
using Solretor.Api.Shared;
using Solretor.Contracts;
using Solretor.ServiceDefaults;

namespace Solretor.Api.Modules.Billing;

public sealed partial class BillingService
{
    public async Task<BillResponse> SplitAsync(Guid restaurantId, Guid billId, SplitBillRequest request, CancellationToken token)
    {
        var method = WireEnum.Parse<SplitMethod>(request.Method);
        var bill = await LoadOpenForUpdateAsync(billId, token);
        // Recalculating first makes BalanceCents current, since every split method divides that
        // balance.
        await RecalculateAsync(bill, token);

        // Only payments linked to a split part lock the split; payments made against the whole
        // bill, or canceled ones, do not block it.
        var anyPayment = await db.Payments.AnyAsync(p => p.BillId == bill.Id
            && p.BillSplitPartId != null && p.Status != PaymentStatus.Canceled, token);
        if (anyPayment)
            throw new ConflictException("split_locked", "A divisão já recebeu pagamentos e não pode mais ser refeita.");

        await RequireNoWaitingChargeAsync(bill, "refazer a divisão", token);

        var oldParts = db.BillSplitParts.Where(p => p.BillId == bill.Id);
        db.BillSplitParts.RemoveRange(await oldParts.ToListAsync(token));
        // The old parts are removed and saved before any new part is staged.
        await db.SaveChangesAsync(token);

        var now = clock.GetUtcNow();
        var left = Money.OfCents(bill.BalanceCents);
        var lines = await OrderedLinesAsync(bill.Id, false, token);
        var parts = new List<BillSplitPart>();

        BillSplitPart Add(string label, Guid? tabId, long amount)
        {
            var part = new BillSplitPart
            {
                Id = Guid.CreateVersion7(),
                OrganizationId = bill.OrganizationId,
                BillId = bill.Id,
                Method = method,
                Label = label,
                TabId = tabId,
                AmountCents = amount,
                CreatedAt = now.AddTicks(parts.Count * 10),
            };
            parts.Add(part);
            db.BillSplitParts.Add(part);
            return part;
        }

        switch (method)
        {
            case SplitMethod.Equal:
                // When Shares is not given, the balance goes to two people, labelled "Pessoa 1"
                // and "Pessoa 2".
                var count = request.Shares ?? 2;
                var amounts = left.SplitEvenly(count);
                for (var index = 0; index < amounts.Length; index++)
                    Add($"Pessoa {index + 1}", null, amounts[index]);
                break;

            case SplitMethod.ByItem:
                SplitByItem(bill, left, lines, request.People, Add);
                break;

            case SplitMethod.ByTab:
                // Lines with no service session form their own group, which is later labelled "Sem
                // comanda".
                var tabGroups = lines
                    .GroupBy(line => line.ServiceSessionId)
                    .Select(group => (SessionId: group.Key, Cents: group.Sum(line => line.TotalCents)))
                    .ToList();
                if (tabGroups.Count == 0)
                    throw new BusinessRuleException("Não há itens para dividir.");

                var tabIds = tabGroups.Where(group => group.SessionId is not null)
                    .Select(group => group.SessionId!.Value).ToList();
                var tabNames = await db.Tabs.AsNoTracking()
                    .Where(t => tabIds.Contains(t.Id))
                    .ToDictionaryAsync(t => t.Id, t => t.CustomerName, token);

                var tabTotal = tabGroups.Sum(group => group.Cents);
                var tabLeft = Money.Zero;
                for (var index = 0; index < tabGroups.Count; index++)
                {
                    // The last group takes whatever is left, so the portions add up exactly to the
                    // balance. For example, with a balance of 1000 and three groups, if the first
                    // two get 333 each, the last gets 1000 − 666 = 334.
                    var portion = index == tabGroups.Count - 1
                        ? left.Minus(tabLeft)
                        : left.Proportion(tabGroups[index].Cents, tabTotal);
                    tabLeft = tabLeft.Plus(portion);
                    var group = tabGroups[index];
                    Add(group.SessionId is { } sessionId && tabNames.TryGetValue(sessionId, out var name)
                        ? name : "Sem comanda", group.SessionId, Math.Max(0, portion.Cents));
                }
                break;

            case SplitMethod.ByAmount:
                if (request.Parts is not { Count: > 0 })
                    throw new BusinessRuleException("A divisão por valor precisa das partes.");
                var sum = request.Parts.Aggregate(Money.Zero, (acc, part) => acc.Plus(Money.OfCents(part.AmountCents)));
                // The parts must match the open balance exactly; any difference is rejected and
                // the message shows both totals.
                if (sum != left)
                    throw new BusinessRuleException("split_mismatch",
                        $"As partes somam {sum.Display()}, mas o saldo em aberto é {left.Display()}.");
                foreach (var part in request.Parts)
                    Add(part.Label.Trim(), null, part.AmountCents);
                break;
        }

        // The bill is recalculated again so its totals reflect the new parts before it is
        // published.
        await RecalculateAsync(bill, token);
        Publish(bill, "bill.updated");
        return await ToResponseAsync(bill, token);
    }
}
