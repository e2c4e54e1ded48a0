/*
 * Records manual payments and refunds against bills, and holds the shared step that books a
 * payment for other callers. RegisterAsync and RefundAsync each run inside an idempotent unit of
 * work, keyed by route, caller key and request payload. Registration locks and recalculates the
 * bill, checks the amount against the free balance (open balance minus pending machine charges),
 * then hands a PaymentSpec to ApplyAsync. ApplyAsync builds the Payment, ties it to a cash
 * session, recalculates, accrues service fees, audits and publishes an event, but never saves, so
 * callers must already be inside a unit of work. Refunds lock the bill, cap the amount at the
 * payment's net, update refunded totals, take money back out of the drawer and reverse fees.
 */
using Microsoft.EntityFrameworkCore;
using Solretor.Api.Infrastructure;
using Solretor.Api.Modules.Billing;
using Solretor.Api.Modules.Cash;
using Solretor.Api.Shared;
using Solretor.Contracts;
using Solretor.ServiceDefaults;

namespace Solretor.Api.Modules.Payments;

/// <summary>
/// Registra pagamentos — manuais, e pelo fluxo automático de fechamento.
/// </summary>
public sealed class PaymentService
{
    private readonly MesaDbContext _db;
    /// <summary>
    /// Supplies the acting user for CreatedByUserId and the organization and unit checks applied in
    /// refunds.
    /// </summary>
    private readonly TenantContext _tenant;
    private readonly UnitOfWork _unitOfWork;
    private readonly BillingService _billing;
    private readonly CashRegisterService _cash;
    private readonly ServiceFeeService _serviceFees;
    private readonly PaymentCategoryService _categories;
    private readonly AuditWriter _audit;
    /// <summary>
    /// Every CreatedAt timestamp comes from this injected clock rather than the system clock.
    /// </summary>
    private readonly TimeProvider _time;

    public PaymentService(
        MesaDbContext db, TenantContext tenant, UnitOfWork unitOfWork, BillingService billing,
        CashRegisterService cash, ServiceFeeService serviceFees, PaymentCategoryService categories, AuditWriter audit,
        TimeProvider time)
    {
        _db = db;
        _tenant = tenant;
        _unitOfWork = unitOfWork;
        _billing = billing;
        _cash = cash;
        _serviceFees = serviceFees;
        _categories = categories;
        _audit = audit;
        _time = time;
    }

    /// <summary>
    /// Registra um pagamento manual. Dinheiro em espécie precisa de
    /// <c>tenderedCents</c> — o troco é calculado e cai na gaveta aberta.
    /// </summary>
    public Task<BillResponse> RegisterAsync(
        Guid billId, string idempotencyKey, RegisterPaymentRequest request, CancellationToken ct) =>
        _unitOfWork.RunIdempotentAsync(
            "POST /api/v1/bills/{id}/payments", idempotencyKey, new { billId, request }, true,
            async token =>
            {
                var method = WireEnum.Parse<PaymentMethod>(request.Method);
                // A blank or whitespace-only reason becomes null, so it counts as missing in the
                // courtesy check below.
                var reason = string.IsNullOrWhiteSpace(request.Reason) ? null : request.Reason.Trim();

                // Cortesia é desconto disfarçado: exige motivo.
                if (PaymentMethodRules.IsCourtesy(method) && reason is null)
                {
                    throw new BusinessRuleException(
                        "justification_required",
                        "A cortesia exige uma justificativa.");
                }

                // The bill is recalculated right after being locked, so the free-balance check
                // runs against current totals rather than stored ones.
                var bill = await _billing.LoadOpenForUpdateAsync(billId, token);
                await _billing.RecalculateAsync(bill, token);
                // For example, balance 10000, held 3000, request 8000: free is 7000, so the
                // payment is rejected with the held-charge message.
                await RequireFreeBalanceAsync(bill, request.AmountCents, token);
                await ApplyAsync(
                    bill,
                    new PaymentSpec(
                        method, request.AmountCents, request.CategoryId, request.BillSplitPartId,
                        request.CashSessionId, request.TenderedCents, request.Reference, reason,
                        request.CardBrand, request.AuthorizationCode, request.Nsu),
                    token);
                // The response is built from the same tracked bill that ApplyAsync recalculated.
                return await _billing.ToResponseAsync(bill, token);
            },
            ct);

    /// <summary>
    /// Exigível retido — cobranças aguardando o cliente na máquina.
    /// </summary>
    public async Task<long> HeldAsync(Guid billId, CancellationToken ct) =>
        await _db.PaymentCharges
            .AsNoTracking()
            .Where(c => c.BillId == billId && c.Status == ChargeStatus.Pending)
            .SumAsync(c => (long?)c.AmountCents, ct) ?? 0;

    /// <summary>
    /// O que pode mesmo sair da conta: o que falta pagar, menos o que está preso numa cobrança na
    /// máquina.
    /// </summary>
    public async Task RequireFreeBalanceAsync(Bill bill, long amountCents, CancellationToken ct)
    {
        var held = await HeldAsync(bill.Id, ct);
        // If held exceeds the balance, the result is clamped at zero, and then only a zero amount
        // passes.
        var free = Money.OfCents(bill.BalanceCents).Minus(Money.OfCents(held)).ClampAtZero();

        // An amount equal to the free balance is accepted, which settles the bill exactly.
        if (amountCents <= free.Cents)
        {
            return;
        }

        // When nothing is held, the message quotes the plain open balance. Otherwise it names the
        // free balance and the held amount.
        var message = held == 0
            ? $"O pagamento de {Money.OfCents(amountCents).Display()} excede o saldo em aberto de {Money.OfCents(bill.BalanceCents).Display()}."
            : $"O pagamento de {Money.OfCents(amountCents).Display()} excede o saldo livre de {free.Display()}: " +
              $"{Money.OfCents(held).Display()} estão numa cobrança aguardando o cliente.";

        throw new BusinessRuleException("amount_exceeds_balance", message);
    }

    /// <summary>
    /// Núcleo de registro de pagamento — chamado pelo pagamento manual e pelo fluxo automático de
    /// fechamento. Não salva nem confirma recibo: quem chama abre a unidade de trabalho uma vez.
    /// </summary>
    internal async Task<Payment> ApplyAsync(Bill bill, PaymentSpec spec, CancellationToken token)
    {
        // The category is resolved per organization, unit and method. Its acquirer CNPJ is the
        // fallback used below.
        var category = await _categories.ResolveForPaymentAsync(
            bill.OrganizationId, bill.RestaurantUnitId, spec.Method, spec.CategoryId, token);
        // Credit, debit and voucher count as card. Pix is authorized but not card, so it keeps the
        // authorization code, acquirer and terminal but drops brand and NSU.
        var card = spec.Method is PaymentMethod.Credit or PaymentMethod.Debit or PaymentMethod.Voucher;
        var authorized = card || spec.Method == PaymentMethod.Pix;

        var payment = new Payment
        {
            Id = Guid.CreateVersion7(),
            OrganizationId = bill.OrganizationId,
            RestaurantUnitId = bill.RestaurantUnitId,
            BillId = bill.Id,
            Method = spec.Method,
            PaymentCategoryId = category.Id,
            AmountCents = spec.AmountCents,
            Reference = Clean(spec.Reference),
            Reason = spec.Reason,
            CardBrand = card ? Clean(spec.CardBrand)?.ToUpperInvariant() : null,
            AuthorizationCode = authorized ? Clean(spec.AuthorizationCode) : null,
            Nsu = card ? Clean(spec.Nsu) : null,
            // Credenciadora: a informada, senão a da categoria.
            AcquirerCnpj = authorized ? Clean(spec.AcquirerCnpj) ?? category.AcquirerCnpj : null,
            TerminalId = authorized ? Clean(spec.TerminalId) : null,
            PaymentChargeId = spec.ChargeId,
            Integrated = spec.Integrated,
            CreatedByUserId = _tenant.UserId,
            CreatedAt = _time.GetUtcNow()
        };

        // The split part must belong to this same bill. A part of another bill fails with
        // NotFoundException, exactly like an unknown id.
        if (spec.BillSplitPartId is { } partId)
        {
            var belongs = await _db.BillSplitParts
                .AsNoTracking()
                .Where(p => p.Id == partId && p.BillId == bill.Id)
                .Select(p => (Guid?)p.Id)
                .FirstOrDefaultAsync(token)
                ?? throw NotFoundException.Of("Parte da divisão", partId);

            payment.BillSplitPartId = belongs;
        }

        if (PaymentMethodRules.AffectsCashDrawer(spec.Method))
        {
            // Without a tendered value, the amount itself is assumed, giving zero change. For
            // example, amount 4550 and tendered 5000 give ChangeCents 450.
            var tendered = spec.TenderedCents ?? spec.AmountCents;

            if (tendered < spec.AmountCents)
            {
                throw new BusinessRuleException(
                    "tendered_below_amount",
                    "O valor recebido é menor que o valor do pagamento.");
            }

            payment.TenderedCents = tendered;
            payment.ChangeCents = Money.OfCents(tendered).Minus(Money.OfCents(spec.AmountCents)).Cents;

            // Drawer payments demand an open session. The payment is added before the movement,
            // which carries its Id.
            var session = await _cash.RequireOpenSessionAsync(spec.CashSessionId, token);
            payment.CashSessionId = session.Id;
            _db.Payments.Add(payment);
            _cash.AddMovement(session, CashMovementKind.Payment, payment.AmountCents, payment.Id, "Pagamento da conta");
        }
        else
        {
            // A gaveta aberta não é pré-requisito — mas quando existe,
            // a venda fica amarrada ao turno dela.
            var open = await _cash.FindOpenSessionAsync(spec.CashSessionId, token);
            // Stays null when no session is open. A payment that does not affect the drawer is
            // still accepted.
            payment.CashSessionId = open?.Id;
            _db.Payments.Add(payment);
        }

        // The bill is recalculated again after the payment is added, before fees accrue and the
        // event is published.
        await _billing.RecalculateAsync(bill, token);
        await _serviceFees.AccrueAsync(bill, payment, token);

        // Courtesies are audited under their own action name, so they can be told apart from
        // ordinary payments.
        _audit.Record(
            PaymentMethodRules.IsCourtesy(spec.Method) ? "COURTESY" : "PAYMENT",
            "Payment", payment.Id,
            after: new
            {
                billId = bill.Id,
                method = spec.Method.ToWire(),
                category = category.Name,
                amountCents = payment.AmountCents,
                integrated = payment.Integrated,
                chargeId = payment.PaymentChargeId
            },
            reason: spec.Reason);

        _billing.Publish(bill, "bill.payment_registered");
        // The counter is tagged with the wire form of the method.
        Telemetry.PaymentsRegistered.Add(1, new KeyValuePair<string, object?>("method", spec.Method.ToWire()));
        return payment;
    }

    /// <summary>
    /// Trims values and turns empty or whitespace-only strings into null, so optional fields are
    /// stored as null rather than blank.
    /// </summary>
    private static string? Clean(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Estorna um pagamento, até o valor ainda não estornado, com motivo obrigatório.
    /// </summary>
    public Task<BillResponse> RefundAsync(
        Guid paymentId, string idempotencyKey, RefundRequest request, CancellationToken ct) =>
        _unitOfWork.RunIdempotentAsync(
            "POST /api/v1/payments/{id}/refunds", idempotencyKey, new { paymentId, request }, true,
            async token =>
            {
                // The bill id is read first, without tracking, so the bill can be locked before
                // the payment row is loaded and changed.
                var billId = await _db.Payments.AsNoTracking()
                    .Where(p => p.Id == paymentId)
                    .Select(p => (Guid?)p.BillId)
                    .FirstOrDefaultAsync(token)
                    ?? throw NotFoundException.Of("Pagamento", paymentId);

                var bill = await _billing.LoadForUpdateAsync(billId, token);
                var payment = await _db.Payments.SingleAsync(p => p.Id == paymentId, token);
                // The payment's organization and unit must match the current tenant before
                // anything is written.
                _tenant.RequireSameOrganization(payment.OrganizationId);
                _tenant.RequireSameUnit(payment.RestaurantUnitId);

                if (payment.Status == PaymentStatus.Voided)
                {
                    throw new ConflictException("Pagamento anulado não pode ser estornado.");
                }

                var net = payment.NetCents;
                // A request equal to the net is allowed. For example, with net 6000, 6000 passes
                // and 6001 is rejected.
                if (request.AmountCents > net)
                {
                    throw new BusinessRuleException(
                        "refund_exceeds_payment",
                        $"O estorno excede o valor estornável de {Money.OfCents(net).Display()}.");
                }

                var reason = request.Reason.Trim();
                _db.PaymentRefunds.Add(new PaymentRefund
                {
                    Id = Guid.CreateVersion7(),
                    OrganizationId = payment.OrganizationId,
                    PaymentId = payment.Id,
                    AmountCents = request.AmountCents,
                    Reason = reason,
                    CreatedByUserId = _tenant.UserId,
                    CreatedAt = _time.GetUtcNow()
                });

                // The earlier total is kept only for the audit's before/after pair.
                var refundedBefore = payment.RefundedCents;
                payment.RefundedCents = Money.OfCents(payment.RefundedCents)
                    .Plus(Money.OfCents(request.AmountCents)).Cents;
                // Status turns Refunded only when the cumulative refunds reach the full amount.
                // Partial refunds leave the status unchanged.
                if (payment.RefundedCents == payment.AmountCents)
                {
                    payment.Status = PaymentStatus.Refunded;
                }

                // If the original drawer session is still open, the refund is taken from it.
                // Otherwise null is passed, leaving RequireOpenSessionAsync to pick an open
                // session. The negative amount records money leaving the drawer.
                if (PaymentMethodRules.AffectsCashDrawer(payment.Method) && payment.CashSessionId is { } paidIn)
                {
                    var stillOpen = await _db.CashSessions.AsNoTracking().AnyAsync(
                        s => s.Id == paidIn && s.Status == CashSessionStatus.Open, token);
                    var session = await _cash.RequireOpenSessionAsync(stillOpen ? paidIn : null, token);
                    _cash.AddMovement(
                        session, CashMovementKind.Refund, -request.AmountCents, null, "Estorno: " + reason);
                }

                await _billing.RecalculateAsync(bill, token);
                // Service fees are reversed by the amount of this refund only, not by the
                // payment's total refunded so far.
                await _serviceFees.ReverseAsync(payment, request.AmountCents, token);
                _audit.Record(
                    "REFUND", "Payment", payment.Id, reason,
                    new { refundedCentsBefore = refundedBefore },
                    new { refundedCents = payment.RefundedCents });
                _billing.Publish(bill, "bill.refunded");
                return await _billing.ToResponseAsync(bill, token);
            },
            ct);
}
