using Solretor.Api.Infrastructure;
using Solretor.Api.Modules.Cash;
using Solretor.Api.Modules.Couvert;
using Solretor.Api.Modules.Fiscal;
using Solretor.Api.Modules.Identity;
using Solretor.Api.Modules.Payments;
using Solretor.Api.Modules.Printing;
using Solretor.Api.Modules.Service;
using Solretor.Api.Modules.Tenancy;
using Solretor.Api.Shared;
using Microsoft.EntityFrameworkCore;
using Solretor.Contracts;
using Solretor.ServiceDefaults;

namespace Solretor.Api.Modules.Billing;

/// <summary>
/// Conta e checkout do atendimento: gera a conta a partir do consumo, calcula a taxa de serviço, aplica
/// ajustes, divide entre pessoas e fecha.
/// </summary>
public sealed partial class BillingService(
    MesaDbContext db,
    TenantContext tenant,
    UnitOfWork unitOfWork,
    ServiceSessionService sessions,
    CouvertService couvert,
    FiscalService fiscal,
    OutboxWriter outbox,
    AuditWriter audit,
    PrintQueue print,
    CashRegisterService cash,
    StaffDirectory staff,
    TimeProvider time)
{
    public const string Aggregate = "Bill";

    public Task<BillResponse> GenerateAsync(Guid sessionId, GenerateBillRequest request, CancellationToken ct) =>
        unitOfWork.RunAsync<BillResponse>(async token =>
        {
            // A taxa pedida na emissão é validada antes de qualquer alteração.
            if (request?.ServiceFeeRate is { } requestedRate)
                RequireValidRate(requestedRate);

            // The session is locked before the bill, the same order ReopenSessionAsync uses, so
            // both paths take the two row locks in one sequence.
            var session = await sessions.LoadForUpdateAsync(sessionId, token);
            // Linha travada: emitir de novo para o mesmo atendimento atualiza a conta aberta em vez de criar outra.
            var bill = (await db.Bills.FromSql(
                    $"select * from bill where service_session_id = {session.Id} for update").ToListAsync(token))
                .SingleOrDefault();

            if (bill is { Status: not BillStatus.Open })
                throw new ConflictException($"A conta já está {bill.Status.ToWire()}.");
            if (!session.IsLive)
                throw new ConflictException("session_not_open",
                    $"O atendimento não está aberto: {session.Status.ToWire()}");

            // These are captured before any change, so the reprint decision below can tell whether
            // anything actually moved.
            var issued = bill is null;
            var previousTotal = bill?.TotalCents;
            if (bill is null)
            {
                // A missing unit row yields a zero service fee rate instead of failing.
                var unitFee = await db.RestaurantUnits.AsNoTracking()
                    .Where(u => u.Id == session.RestaurantUnitId)
                    .Select(u => (decimal?)u.ServiceFeeRate)
                    .FirstOrDefaultAsync(token) ?? 0;
                bill = new Bill
                {
                    Id = Guid.CreateVersion7(),
                    OrganizationId = session.OrganizationId,
                    RestaurantUnitId = session.RestaurantUnitId,
                    ServiceSessionId = session.Id,
                    ServiceFeeRate = unitFee,
                    IssuedAt = time.GetUtcNow(),
                };
                db.Bills.Add(bill);
                // The couvert is applied only when the bill is first created. Reissuing an open
                // bill does not apply it again.
                await couvert.ApplyOnIssueAsync(bill, session, token);
            }

            if (request?.ServiceFeeRate is { } rate)
                await ChangeServiceFeeRateAsync(bill, rate, null, token);

            var linesChanged = await RebuildLinesAsync(bill, session.Id, token);
            await RecalculateAsync(bill, token);

            sessions.MarkAwaitingPayment(session);
            // The pre-bill is reprinted only for a new bill or when lines or total changed, so
            // repeated generation does not queue duplicate printouts.
            if (issued || linesChanged || bill.TotalCents != previousTotal)
                await print.EnqueueAsync(bill.OrganizationId, bill.RestaurantUnitId,
                    Printing.PrintDocumentType.PreBill, null, Aggregate, bill.Id,
                    await PrintPayloadAsync(bill, session, false, token), token,
                    cashRegisterId: await cash.RegisterOfCurrentOperatorAsync(token));
            Publish(bill, "bill.generated");
            return await ToResponseAsync(bill, token);
        }, ct);

    public Task<BillResponse> SetServiceFeeAsync(Guid billId, ServiceFeeRequest request, CancellationToken ct) =>
        unitOfWork.RunAsync<BillResponse>(async token =>
        {
            var rate = request.ServiceFeeRate!.Value;
            RequireValidRate(rate);
            var bill = await LoadOpenForUpdateAsync(billId, token);
            await ChangeServiceFeeRateAsync(bill, rate, request.Reason!.Trim(), token);
            await RecalculateAsync(bill, token);
            Publish(bill, "bill.updated");
            return await ToResponseAsync(bill, token);
        }, ct);

    /// <summary>
    /// Taxa válida: uma fração entre 0 e 1, sem mais precisão que a do campo (dois decimais percentuais).
    /// </summary>
    private static void RequireValidRate(decimal rate)
    {
        // The rate is a fraction, so four decimal places equal two percentage decimals: 0.125
        // (12.5%) passes, while 0.12345 is rejected because rounding to four places changes it.
        if (rate is < 0m or > 1m || decimal.Round(rate, 4) != rate)
            throw new RequestValidationException([
                new FieldViolation("serviceFeeRate",
                    "A taxa de serviço deve estar entre 0% e 100%, com até duas casas decimais."),
            ]);
    }

    /// <summary>
    /// Muda a taxa de serviço e mantém a conta coerente: a divisão existente é desfeita, pois foi calculada com a
    /// taxa anterior. Não pode mudar depois de receber pagamento — estornar é o jeito de destravar.
    /// </summary>
    private async Task ChangeServiceFeeRateAsync(Bill bill, decimal rate, string? reason, CancellationToken ct)
    {
        // Setting the same rate is a no-op: no payment check, no split reset and no audit entry.
        if (rate == bill.ServiceFeeRate)
            return;
        var paid = await db.Payments.AnyAsync(p =>
            p.BillId == bill.Id && p.Status != PaymentStatus.Voided, ct);
        if (paid)
            throw new ConflictException("service_fee_locked",
                "A conta já recebeu pagamentos: a taxa de serviço não pode mais ser alterada. Estorne os pagamentos para mudá-la.");
        await RequireNoWaitingChargeAsync(bill, "alterar a taxa de serviço", ct);

        // Existing split parts were computed with the old rate, so they are discarded rather than
        // left inconsistent with the new total.
        var parts = await db.BillSplitParts.Where(p => p.BillId == bill.Id).ToListAsync(ct);
        db.BillSplitParts.RemoveRange(parts);
        audit.Record("UPDATE", Aggregate, bill.Id, reason,
            new { bill.ServiceFeeRate }, new { ServiceFeeRate = rate, DivisionReset = parts.Count > 0 });
        bill.ServiceFeeRate = rate;
    }

    /// <summary>
    /// O desconto não pode passar do valor da conta, e nenhum ajuste pode deixar o saldo negativo.
    /// A taxa de serviço não entra como ajuste: ela vem da alíquota da conta.
    /// </summary>
    public Task<BillResponse> AddAdjustmentAsync(Guid billId, AdjustmentRequest request, CancellationToken ct) =>
        unitOfWork.RunAsync<BillResponse>(async token =>
        {
            var kind = WireEnum.Parse<AdjustmentKind>(request.Kind);
            if (kind == AdjustmentKind.ServiceFee)
                throw new BusinessRuleException("A taxa de serviço é definida pela alíquota da conta, não por ajuste.");
            var bill = await LoadOpenForUpdateAsync(billId, token);
            // The bill is recalculated first so the rate basis below uses current subtotal and
            // item discounts.
            await RecalculateAsync(bill, token);

            var amount = Money.OfCents(request.AmountCents);
            if (request.Rate is { } rate and > 0)
            {
                // A rate-based adjustment uses the subtotal after item discounts, floored at zero.
                // Surcharges and the service fee are excluded. Example: 10000 minus 1000 at 0.1
                // gives 900 cents.
                var basis = Money.OfCents(bill.SubtotalCents).Minus(Money.OfCents(bill.ItemDiscountCents)).ClampAtZero();
                amount = basis.ApplyRate(rate);
            }
            if (amount.Cents <= 0)
                throw new BusinessRuleException("O valor do ajuste precisa ser positivo.");

            var reason = request.Reason!.Trim();
            db.BillAdjustments.Add(new BillAdjustment
            {
                Id = Guid.CreateVersion7(),
                OrganizationId = bill.OrganizationId,
                BillId = bill.Id,
                Kind = kind,
                AmountCents = amount.Cents,
                Rate = request.Rate,
                Reason = reason,
                CreatedByUserId = tenant.UserId,
                CreatedAt = time.GetUtcNow(),
            });
            // The checks below run on totals that already include the new adjustment. Throwing
            // here aborts before audit and publish.
            await RecalculateAsync(bill, token);

            var subtotal = Money.OfCents(bill.SubtotalCents).Minus(Money.OfCents(bill.ItemDiscountCents));
            var due = subtotal.Plus(Money.OfCents(bill.SurchargeCents));
            // A bill discount may not exceed the subtotal after item discounts plus surcharges.
            if (Money.OfCents(bill.BillDiscountCents).CompareTo(due) > 0)
                throw new BusinessRuleException("O desconto excede o valor da conta.");
            if (bill.BalanceCents < 0)
                throw new BusinessRuleException("O ajuste deixaria o saldo da conta negativo.");

            audit.Record(kind == AdjustmentKind.Discount ? "DISCOUNT" : "UPDATE", Aggregate, bill.Id, reason,
                null, new { kind = kind.ToWire(), amount = amount.Cents });
            Publish(bill, "bill.updated");
            return await ToResponseAsync(bill, token);
        }, ct);

    /// <summary>
    /// Divide o saldo em aberto em partes: iguais, por item, por comanda ou por valores informados.
    /// Uma divisão que já recebeu pagamento não é refeita.
    /// </summary>
    public Task<BillResponse> SplitAsync(Guid billId, SplitRequest request, CancellationToken ct) =>
        unitOfWork.RunAsync<BillResponse>(async token =>
        {
            var method = WireEnum.Parse<SplitMethod>(request.Method);
            var bill = await LoadOpenForUpdateAsync(billId, token);
            await RecalculateAsync(bill, token);

            // Only payments tied to a split part and not voided block a new split.
            var anyPayment = await db.Payments.AnyAsync(p => p.BillId == bill.Id
                && p.BillSplitPartId != null && p.Status != PaymentStatus.Voided, token);
            if (anyPayment)
                throw new ConflictException("split_locked", "A divisão já recebeu pagamentos e não pode mais ser refeita.");

            await RequireNoWaitingChargeAsync(bill, "refazer a divisão", token);

            // Old parts are deleted and saved before the new ones are built, so a bill never holds two
            // sets of parts at once.
            var oldParts = db.BillSplitParts.Where(p => p.BillId == bill.Id);
            db.BillSplitParts.RemoveRange(await oldParts.ToListAsync(token));
            await db.SaveChangesAsync(token);

            var now = time.GetUtcNow();
            var left = Money.OfCents(bill.BalanceCents);
            var lines = await OrderedLinesAsync(bill.Id, false, token);
            var parts = new List<BillSplitPart>();

            // Creates a part for the chosen method, stages it in the context and keeps it in the local
            // list. Each new part gets CreatedAt advanced by ten ticks per earlier part, so creation
            // order gives a stable part order even though all share one clock reading.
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
                    // When no share count is given, the balance is split between two people.
                    var count = request.Shares ?? 2;
                    var amounts = left.SplitEvenly(count);
                    for (var index = 0; index < amounts.Length; index++)
                        Add($"Pessoa {index + 1}", null, amounts[index]);
                    break;

                case SplitMethod.ByItem:
                    SplitByItem(bill, left, lines, request.People!, Add);
                    break;

                case SplitMethod.ByTab:
                    var tabGroups = lines
                        .GroupBy(line => line.TabId)
                        .Select(group => (TabId: group.Key, Cents: group.Sum(line => line.TotalCents)))
                        .ToList();
                    if (tabGroups.Count == 0)
                        throw new BusinessRuleException("Não há itens para dividir.");

                    var tabIds = tabGroups.Where(group => group.TabId is not null)
                        .Select(group => group.TabId!.Value).ToList();
                    var tabNames = await db.Tabs.AsNoTracking()
                        .Where(t => tabIds.Contains(t.Id))
                        .ToDictionaryAsync(t => t.Id, t => t.CustomerName ?? t.Label, token);

                    var tabTotal = tabGroups.Sum(group => group.Cents);
                    var tabLeft = Money.Zero;
                    for (var index = 0; index < tabGroups.Count; index++)
                    {
                        // The last tab takes whatever the earlier proportional shares left over, so
                        // the parts always add up to the open balance. For example, 1000 cents over
                        // tabs of 1 and 2 gives about 333, then 1000 - 333 = 667 for the last tab.
                        var portion = index == tabGroups.Count - 1
                            ? left.Minus(tabLeft)
                            : left.Proportion(tabGroups[index].Cents, tabTotal);
                        tabLeft = tabLeft.Plus(portion);
                        var group = tabGroups[index];
                        // Lines with no tab, or whose tab is not found, are labelled "Sem comanda"
                        // and carry a null tab id.
                        Add(group.TabId is { } tabId && tabNames.TryGetValue(tabId, out var name)
                            ? name : "Sem comanda", group.TabId, Math.Max(0, portion.Cents));
                    }
                    break;

                case SplitMethod.ByAmount:
                    if (request.Parts is not { Count: > 0 })
                        throw new BusinessRuleException("A divisão por valor precisa das partes.");
                    var sum = request.Parts.Aggregate(Money.Zero, (acc, part) => acc.Plus(Money.OfCents(part.AmountCents)));
                    // Amounts given by the client must match the open balance exactly; any difference
                    // is rejected, not spread across the parts.
                    if (sum != left)
                        throw new BusinessRuleException("split_mismatch",
                            $"As partes somam {sum.Display()}, mas o saldo em aberto é {left.Display()}.");
                    foreach (var part in request.Parts)
                        Add(part.Label.Trim(), null, part.AmountCents);
                    break;
            }

            // Recalculated again so the bill reflects the new parts before the update is broadcast.
            await RecalculateAsync(bill, token);
            Publish(bill, "bill.updated");
            return await ToResponseAsync(bill, token);
        }, ct);

    /// <summary>
    /// Cada linha marcada por uma ou mais pessoas é rachada igualmente entre elas. O saldo da conta é então
    /// distribuído na proporção do que cada pessoa consumiu; quando todas as linhas têm dono, a última pessoa
    /// fica com o resto, para a soma das partes bater com o saldo.
    /// </summary>
    private void SplitByItem(
        Bill bill, Money balance, IReadOnlyList<BillLine> lines, IReadOnlyList<PersonPart> people,
        Func<string, Guid?, long, BillSplitPart> part)
    {
        if (people is null || people.Count == 0)
            throw new BusinessRuleException("A divisão por item precisa de ao menos uma pessoa.");
        var byId = lines.ToDictionary(l => l.Id);
        var claims = new Dictionary<Guid, List<int>>();
        var shared = new List<Guid>();
        for (var p = 0; p < people.Count; p++)
            foreach (var lineId in people[p].LineIds ?? Array.Empty<Guid>())
            {
                if (!byId.ContainsKey(lineId))
                    throw NotFoundException.Of("Linha da conta", lineId);
                if (!claims.TryGetValue(lineId, out var owners))
                {
                    claims[lineId] = owners = [];
                    // This keeps lines in first-claim order, so portions and part-line links are
                    // produced deterministically for the same request.
                    shared.Add(lineId);
                }
                // A person who lists the same line twice is counted once, so a line is never split
                // into more portions than it has distinct owners.
                if (!owners.Contains(p))
                    owners.Add(p);
            }
        var shares = new Money[people.Count];
        foreach (var lineId in shared)
        {
            var owners = claims[lineId];
            // A claimed line is split evenly among its owners in claim order. Any leftover cents
            // from SplitEvenly follow the portions array, so earlier owners in the list may get
            // the extra cent.
            var portions = Money.OfCents(byId[lineId].TotalCents).SplitEvenly(owners.Count);
            for (var i = 0; i < owners.Count; i++)
                shares[owners[i]] = shares[owners[i]].Plus(Money.OfCents(portions[i]));
        }
        var ownTotal = lines.Aggregate(Money.Zero, (total, line) => total.Plus(Money.OfCents(line.TotalCents)));
        // The last person absorbs rounding only when every bill line has at least one owner.
        // Otherwise each person gets a plain proportion, and the balance share of unclaimed lines
        // stays unassigned.
        var residueGoesLast = claims.Count == lines.Count; // só quando todas as linhas têm dono
        var assigned = Money.Zero;
        for (var index = 0; index < people.Count; index++)
        {
            // Proportion is taken against the total of all lines, not only the claimed ones.
            // Example: lines of 6000 and 4000 cents, one person claims the 6000 line, balance
            // 11000 gives that person 6600.
            var payable = residueGoesLast && index == people.Count - 1
                ? balance.Minus(assigned)
                : balance.Proportion(shares[index].Cents, ownTotal.Cents);
            assigned = assigned.Plus(payable);
            // A negative remainder for the last person is stored as zero rather than as a negative
            // part.
            var personPart = part(people[index].Label.Trim(), default, Math.Max(0, payable.Cents));
            foreach (var lineId in shared.Where(id => claims[id].Contains(index)))
                db.BillSplitPartLines.Add(new BillSplitPartLine
                {
                    Id = Guid.CreateVersion7(),
                    OrganizationId = bill.OrganizationId,
                    BillSplitPartId = personPart.Id,
                    BillLineId = lineId,
                });
        }
    }

    /// <summary>
    /// Closes the bill. The total is recomputed against the current lines, and the bill must carry
    /// no waiting charge and no balance either way. Closing also closes the settled session, records
    /// the fiscal document and the couvert owed to the attraction, and queues the receipt at the
    /// register that took the last payment, or else at the current operator's register.
    /// </summary>
    public Task<BillResponse> CloseAsync(Guid billId, CancellationToken ct) =>
        unitOfWork.RunAsync<BillResponse>(async token =>
        {
            // The session id is read without tracking so the session can be locked before the
            // bill, keeping the lock order the same as other session operations.
            var sessionId = await db.Bills.AsNoTracking()
                .Where(b => b.Id == billId)
                .Select(b => (Guid?)b.ServiceSessionId)
                .FirstOrDefaultAsync(token)
                ?? throw NotFoundException.Of("Conta", billId);
            var session = await sessions.LoadForUpdateAsync(sessionId, token);
            var bill = await LoadOpenForUpdateAsync(billId, token);

            // The total the pre-bill showed must still hold once the lines are rebuilt. The first
            // recalculation sets the baseline from the lines as the pre-bill left them, so any item
            // posted or cancelled since then shows up as a different total after the rebuild.
            await RecalculateAsync(bill, token);
            var totalBefore = bill.TotalCents;
            await RebuildLinesAsync(bill, session.Id, token);
            await RecalculateAsync(bill, token);
            if (bill.TotalCents != totalBefore)
                throw new BusinessRuleException("bill_outdated",
                    "Itens foram lançados ou cancelados depois da pré-conta: atualize a conta antes de fechar.");

            // A pending charge could still change the paid amount, so it is refused before the
            // balance is trusted.
            await RequireNoWaitingChargeAsync(bill, "fechar a conta", token);
            // The settled check runs before the status changes, so an unpaid bill stays open.
            bill.EnsureSettled();

            // The payload is built before the status changes, so the receipt reflects the bill as
            // it was settled.
            var payload = await PrintPayloadAsync(bill, session, true, token);
            bill.Status = BillStatus.Closed;
            bill.ClosedAt = time.GetUtcNow();
            // The settled close sends the tables to cleaning; each becomes free when marked clean.
            await sessions.CloseSettledAsync(session, token);

            // The receipt prints at the register of the latest payment's cash session. Voided
            // payments and payments without a cash session are skipped; when none remain, the
            // receipt goes to the current operator's register.
            var cashSessionId = await db.Payments.AsNoTracking()
                .Where(p => p.BillId == bill.Id && p.Status != PaymentStatus.Voided && p.CashSessionId != null)
                .OrderByDescending(p => p.CreatedAt)
                .Select(p => p.CashSessionId)
                .FirstOrDefaultAsync(token);
            await print.EnqueueAsync(bill.OrganizationId, bill.RestaurantUnitId,
                Printing.PrintDocumentType.Receipt, null, Aggregate, bill.Id, payload, token,
                cashRegisterId: await cash.RegisterOfSessionAsync(cashSessionId, token)
                    ?? await cash.RegisterOfCurrentOperatorAsync(token));

            // Fiscal recording and the couvert accrual run inside the same transaction, so a
            // failure in either also undoes the closing.
            await fiscal.RecordForBillAsync(bill, token);
            await couvert.AccrueAsync(bill, token);
            audit.Record("CLOSE", Aggregate, bill.Id, null, null, new { bill.TotalCents, bill.PaidCents });
            Publish(bill, "bill.closed");
            Telemetry.BillsClosed.Add(1);
            return await ToResponseAsync(bill, token);
        }, ct);

    public Task<SessionResponse> ReopenSessionAsync(Guid sessionId, ReopenSessionRequest request, CancellationToken ct) =>
        unitOfWork.RunAsync<SessionResponse>(async token =>
        {
            var session = await sessions.LoadForUpdateAsync(sessionId, token);
            sessions.Reopen(session, request.Reason!.Trim());
            var bill = (await db.Bills.FromSql(
                    $"select * from bill where service_session_id = {session.Id} for update").ToListAsync(token))
                .SingleOrDefault();
            // Only a closed bill is reopened. An open or missing bill leaves just the session
            // reopened.
            if (bill is { Status: BillStatus.Closed })
            {
                bill.Status = BillStatus.Open;
                bill.ClosedAt = null;
                // The couvert is reversed here, and GenerateAsync applies it only to a newly
                // created bill.
                await couvert.ReverseAsync(bill, token);
                await RecalculateAsync(bill, token);
                Publish(bill, "bill.updated");
            }
            // Changes are saved explicitly before the session response is built, so the response
            // reflects them.
            await db.SaveChangesAsync(token);
            return await sessions.ToResponseAsync(session, token);
        }, ct);

    public async Task<BillResponse> GetBySessionAsync(Guid sessionId, CancellationToken ct)
    {
        var session = await sessions.LoadAsync(sessionId, ct);
        var bill = await db.Bills.AsNoTracking()
            .FirstOrDefaultAsync(b => b.ServiceSessionId == session.Id, ct)
            ?? throw new NotFoundException("bill_not_issued", "Nenhuma conta emitida para este atendimento.");
        return await ToResponseAsync(bill, ct);
    }

    public async Task<BillResponse> GetAsync(Guid billId, CancellationToken ct)
    {
        var bill = await db.Bills.AsNoTracking().FirstOrDefaultAsync(b => b.Id == billId, ct)
            ?? throw NotFoundException.Of("Conta", billId);
        RequireScope(bill);
        return await ToResponseAsync(bill, ct);
    }

    public async Task<Bill> LoadForUpdateAsync(Guid billId, CancellationToken ct)
    {
        var bill = (await db.Bills.FromSql(
                $"select * from bill where id = {billId} for update").ToListAsync(ct))
            .SingleOrDefault() ?? throw NotFoundException.Of("Conta", billId);
        RequireScope(bill);
        return bill;
    }

    public async Task<Bill> LoadOpenForUpdateAsync(Guid billId, CancellationToken ct)
    {
        var bill = await LoadForUpdateAsync(billId, ct);
        // Every mutation path goes through this check, so closed bills cannot be altered without
        // reopening.
        if (bill.Status != BillStatus.Open)
            throw new ConflictException($"A conta já está {bill.Status.ToWire()}.");
        return bill;
    }

    private async Task RequireNoWaitingChargeAsync(Bill bill, string action, CancellationToken ct)
    {
        // Only pending charges block. Completed or cancelled charges do not.
        var waiting = await db.PaymentCharges.AnyAsync(
            c => c.BillId == bill.Id && c.Status == ChargeStatus.Pending, ct);
        if (waiting)
            throw new BusinessRuleException("charge_pending",
                $"Há uma cobrança aguardando o cliente nesta conta. Conclua ou cancele antes de {action}.");
    }

    private void RequireScope(Bill bill)
    {
        // Both organization and unit must match. A bill from another unit of the same organization
        // is rejected.
        tenant.RequireSameOrganization(bill.OrganizationId);
        tenant.RequireSameUnit(bill.RestaurantUnitId);
    }
}
