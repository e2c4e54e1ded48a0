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
                    registerId: await cash.RegisterOfCurrentOperatorAsync(token));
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

    public Task<BillResponse> SplitAsync(Guid billId, SplitRequest request, CancellationToken ct) =>
        unitOfWork.RunAsync<BillResponse>(async token =>
        {
            var bill = await LoadOpenForUpdateAsync(billId, token);
            await RequireNoWaitingChargeAsync(bill, "alterar a divisão da conta", token);
            await RecalculateAsync(bill, token);
            // Equal mode is refused before existing parts are removed, so a rejected request
            // leaves the current split intact.
            if (WireEnum.Parse<BillSplitMode>(request.Mode) == BillSplitMode.Equal)
                throw new BusinessRuleException("Divisão igualitária é uma consulta, não uma configuração: use o cálculo de divisões.");
            var balance = Money.OfCents(bill.BalanceCents);

            var lines = await db.BillLines.Where(l => l.BillId == bill.Id).ToListAsync(token);
            var existing = await db.BillSplitParts.Where(p => p.BillId == bill.Id).ToListAsync(token);
            db.BillSplitParts.RemoveRange(existing);

            BillSplitPart Part(string label, Guid? personId, long total)
            {
                var part = new BillSplitPart
                {
                    Id = Guid.CreateVersion7(),
                    OrganizationId = bill.OrganizationId,
                    BillId = bill.Id,
                    Label = label,
                    PersonId = personId,
                    TotalCents = total,
                };
                db.BillSplitParts.Add(part);
                return part;
            }

            switch (WireEnum.Parse<BillSplitMode>(request.Mode))
            {
                case BillSplitMode.ByItem:
                    SplitByItem(bill, balance, lines, request.People!, Part);
                    break;

                case BillSplitMode.ByPercentage:
                    if (request.Shares is null || request.Shares.Count == 0)
                        throw new BusinessRuleException("A divisão por porcentagem precisa de ao menos uma fração.");
                    // Shares are ratios of the current balance. The number of parts equals the
                    // number of shares given.
                    var parts = balance.SplitByRatios(request.Shares);
                    for (var i = 0; i < parts.Length; i++)
                        Part("Parte " + (i + 1), null, parts[i].Cents);
                    break;

                default:
                    throw new BusinessRuleException("Parâmetros de divisão inválidos.");
            }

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

    public Task<BillResponse> CloseAsync(Guid billId, CancellationToken ct) =>
        unitOfWork.RunAsync<BillResponse>(async token =>
        {
            var bill = await LoadOpenForUpdateAsync(billId, token);
            await RecalculateAsync(bill, token);
            // The settled check runs before the status changes, so an unpaid bill stays open.
            bill.EnsureSettled();

            bill.Status = BillStatus.Closed;
            bill.ClosedAt = time.GetUtcNow();
            var session = await sessions.LoadForUpdateAsync(bill.ServiceSessionId, token);
            // Whether the tables are announced as freed depends on ShouldSuppressFreeTablesAsync
            // for this session.
            sessions.Close(session, suppressTablesFreed: await ShouldSuppressFreeTablesAsync(session, token));

            var subtotal = Money.OfCents(bill.SubtotalCents).Minus(Money.OfCents(bill.ItemDiscountCents));
            var fiscalReceipt = await fiscal.IssueSaleReceiptAsync(bill, session, token);
            outbox.Write(Aggregate, bill, "bill.closed", new
            {
                billId = bill.Id, sessionId = session.Id,
                organizationId = bill.OrganizationId, restaurantUnitId = bill.RestaurantUnitId,
                customerId = session.CustomerId,
                subtotalCents = bill.SubtotalCents, itemDiscountCents = bill.ItemDiscountCents,
                serviceAmountCents = subtotal.ApplyRate(bill.ServiceFeeRate).Cents,
                discountCents = bill.BillDiscountCents, surchargeCents = bill.SurchargeCents,
                totalCents = bill.TotalCents,
                fiscalReceiptId = fiscalReceipt?.Id,
                saleReceiptSeries = fiscalReceipt?.SeriesNumber,
            });
            await print.EnqueueAsync(bill.OrganizationId, bill.RestaurantUnitId,
                Printing.PrintDocumentType.CheckoutReceipt, null, Aggregate, bill.Id,
                await PrintPayloadAsync(bill, session, true, token), token,
                key: $"checkout:{bill.Id}",
                registerId: await cash.RegisterOfCurrentOperatorAsync(token));
            Publish(bill, "bill.closed");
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
