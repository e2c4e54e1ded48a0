using Solretor.Api.Hosting;
using Solretor.Api.Infrastructure;
using Solretor.Api.Modules.Billing;
using Solretor.Api.Modules.Cash;
using Solretor.Api.Modules.Licensing;
using Solretor.Api.Modules.Service;
using Solretor.Api.Shared;
using Solretor.Contracts;
using Solretor.ServiceDefaults;
using Microsoft.EntityFrameworkCore;

namespace Solretor.Api.Modules.Payments;

/// <summary>
/// Uma cobrança na maquininha ou por Pix: manda o valor informado na conta ao provedor,
/// acompanha em segundo plano e, no instante em que a maquininha ou o banco aprova, lança o
/// recebimento na forma em que o cliente pagou. O recebimento só entra na aprovação.
/// </summary>
public sealed class PaymentChargeService(
    MesaDbContext db,
    TenantContext tenant,
    UnitOfWork unitOfWork,
    BillingService billing,
    PaymentService payments,
    PaymentCategoryService categories,
    CashRegisterService cash,
    PaymentSettingsService settings,
    ICardTerminal terminal,
    IPixBank bank,
    IEnumerable<IChargeProvider> providers,
    AuditWriter audit,
    ModuleGate modules,
    Microsoft.Extensions.Options.IOptions<SolretorOptions> options,
    TimeProvider time)
{
    public const string Aggregate = "PaymentCharge";

    /// <summary>
    /// Cobrança muito mais velha que isto sem TID é abandono: a chamada que a criou
    /// falhou entre o commit e o provedor. Prazo longo demais deixaria essa cobrança
    /// travando a próxima conta da mesa inteira.
    /// </summary>
    private static readonly TimeSpan NeverSentAfter = TimeSpan.FromMinutes(1);

    /// <summary>Entre uma tentativa e a próxima de tirar uma cobrança do provedor.</summary>
    private static readonly TimeSpan CancelRetry = TimeSpan.FromSeconds(30);

    private IChargeProvider? ProviderOf(PaymentCharge charge)
    {
        if (charge.Provider == terminal.Provider) return terminal;
        if (charge.Provider == bank.Provider) return bank;
        return providers.FirstOrDefault(p => p.Provider == charge.Provider && p.IsReady());
    }

    public async Task<BillResponse> StartAsync(Guid billId, string idempotencyKey,
        StartChargeRequest request, CancellationToken ct)
    {
        // Entre a conta fica registrada na primeira tentativa completa, e dali em diante o
        // registro devolve a mesma cobrança sem chamar nada — terminal ou banco. A chamada que
        // recebeu o erro, por outro lado, refaz o pedido todo: a maquininha e o banco guardam
        // cada iniciação por si e seguram a cobrança de outra forma.
        var response = await unitOfWork.RunIdempotentAsync("POST /api/v1/bills/{id}/charges", idempotencyKey,
            new { billId, request }, requiresKey: true, token => CreateAsync(billId, request, token), ct);

        // Only terminal-bound pending charges need the live send here; a static Pix QR charge is
        // complete once stored, since its payload was built in the transaction.
        if (response.Charges is null
            || !response.Charges.Any(c => c.Status == "PENDING" && c.Provider != "PIX_QR")) return response;

        // O canal exige a maquininha ao vivo. Falhando, a cobrança em si já saiu seguro na
        // transação acima — o caixa vê o erro, confira os dispositivos na tela e tente o mesmo
        // envio de novo.
        await SendToProviderAsync(billId, ct);
        return await billing.GetAsync(billId, ct);
    }

    private async Task<BillResponse> CreateAsync(Guid billId, StartChargeRequest request, CancellationToken token)
    {
        modules.EnsureLicensed("cobranca-integrada");
        var method = WireEnum.Parse<PaymentMethod>(request.Method);

        var bill = await billing.LoadOpenForUpdateAsync(billId, token);
        var (provider, receiver) = await ChannelAsync(request.Channel, method, token);
        if (!string.IsNullOrEmpty(request.TerminalDevice)
            && (request.Channel != "TERMINAL"
                || terminal.Devices.All(d => d.Serial != request.TerminalDevice)))
            // O caixa escolhe o dispositivo na tela a partir da lista que o backend devolveu,
            // mas a requisição de fato dá o serial na mão: precisa nascer da mesma lista.
            throw new BusinessRuleException("terminal_device_unknown", "Maquininha não configurada neste servidor.");

        // O balanço precisa estar em dia antes de medir o que ainda sai para ela — uma conta
        // disputada entre dois postos pode estar com o saldo velho carregado. O total a pagar é
        // o relido a cada chamada: uma edição dos itens entre as duas vezes deixa o retry sem
        // cobrança ativa para repetir, receber saldo calculado por outro valor, e seguir.
        await billing.RecalculateAsync(bill, token);
        // At most one pending charge per bill: the send step reads the single pending row with
        // SingleOrDefault, so a second one would make it throw.
        var active = await db.PaymentCharges.AnyAsync(c => c.BillId == bill.Id
            && c.Status == ChargeStatus.Pending, token);
        if (active)
            throw new BusinessRuleException("charge_pending",
                "Já há uma cobrança aguardando o cliente nesta conta. Conclua ou cancele essa antes de enviar outra.");
        // Checked after the recalculation above so the free balance reflects current items and
        // payments, not a stale total.
        await payments.RequireFreeBalanceAsync(bill, request.AmountCents, token);

        var category = await categories.ResolveForPaymentAsync(
            bill.OrganizationId, bill.RestaurantUnitId, method, request.CategoryId, token);

        Guid? partId = null;
        if (request.BillSplitPartId is { } part)
            partId = await db.BillSplitParts.AsNoTracking()
                .Where(p => p.Id == part && p.BillId == bill.Id)
                .Select(p => (Guid?)p.Id)
                .FirstOrDefaultAsync(token)
                ?? throw NotFoundException.Of("Parte da divisão", part);

        var shift = await cash.FindOpenSessionAsync(request.CashSessionId, token);
        var now = time.GetUtcNow();
        var chargeId = Guid.CreateVersion7();
        var charge = new PaymentCharge
        {
            Id = chargeId,
            OrganizationId = bill.OrganizationId,
            RestaurantUnitId = bill.RestaurantUnitId,
            BillId = bill.Id,
            BillSplitPartId = partId,
            CashSessionId = shift?.Id,
            PaymentCategoryId = category.Id,
            Method = method,
            Provider = provider,
            AmountCents = request.AmountCents,
            TerminalDevice = string.IsNullOrWhiteSpace(request.TerminalDevice) ? null : request.TerminalDevice,
            Reference = provider == ChargeProvider.PixQr || receiver is null
                ? PixCode.Txid(chargeId)
                : chargeId.ToString("N").ToUpperInvariant(),
            CreatedByUserId = tenant.UserId,
            CreatedAt = now,
            UpdatedAt = now
        };

        // A static QR charge has no provider to expire it, so it gets no ExpiresAt and stays
        // pending until the cashier confirms or cancels it.
        if (provider == ChargeProvider.PixQr)
        {
            charge.QrPayload = PixCode.Build(receiver!.Key, receiver.MerchantName, receiver.MerchantCity,
                charge.AmountCents, charge.Reference);
        }
        else
        {
            // No terminal as próprias instruções expiram a cobrança pelo relógio deles em
            // poucos segundos; o backend espera um pouco mais para não contar como desaparecida
            // uma que está prestes a ser aprovada. No Pix pelo banco a cobrança vence pelo
            // relógio do nosso servidor, em prazo combinado com o banco.
            var minutes = receiver is not null
                ? Math.Max(1, options.Value.Payments.PixMinutes)
                : Math.Max(1, options.Value.Payments.ChargeMinutes);
            charge.ExpiresAt = now.AddMinutes(minutes);
        }
        db.PaymentCharges.Add(charge);
        audit.Record("CREATE", Aggregate, charge.Id, null, null,
            new { bill.Id, Channel = request.Channel, Provider = provider.ToWire(), Method = method.ToWire(),
                charge.AmountCents, Device = charge.TerminalDevice });
        billing.Publish(bill, "bill.charge_started");
        return await billing.ToResponseAsync(bill, token);
    }

    /// <summary>
    /// Encaminha a cobrança para o canal pedido: a maquininha cobra débito, crédito ou vale; o
    /// QR Pix cobra sempre em Pix e usa o Pix estático da unidade como conta que recebe. O troco
    /// sai de método e canal juntos — autorizar Pix na maquininha, ou cobrar cartão no QR, não
    /// são opções.
    /// </summary>
    private async Task<(ChargeProvider Provider, PixReceiver? Receiver)> ChannelAsync(
        string channel, PaymentMethod method, CancellationToken ct)
    {
        switch (channel)
        {
            case "PIX_QR":
                if (method != PaymentMethod.Pix) throw new BusinessRuleException("charge_method_invalid",
                    "O QR Pix cobra só pagamentos em Pix.");
                var receiver = await settings.PixReceiverAsync(tenant.UnitId, ct)
                    ?? throw new BusinessRuleException("pix_not_configured",
                        PaymentSettingsService.PixBlockers(null)[0]);
                // Bank Pix is used when the bank integration is ready; otherwise the charge falls
                // back to the unit's static key with the PixQr provider.
                return (bank.IsReady() ? bank.Provider!.Value : ChargeProvider.PixQr, receiver);

            case "TERMINAL":
                if (method is not (PaymentMethod.Debit or PaymentMethod.Credit or PaymentMethod.Voucher))
                    throw new BusinessRuleException("charge_method_invalid",
                        "A maquininha cobra débito, crédito ou vale.");
                var blockers = terminal.Blockers();
                // The provider is checked along with the blockers because a terminal with no
                // provider set could still report an empty blocker list.
                if (terminal.Provider is not { } used || blockers.Count > 0)
                    throw new BusinessRuleException("terminal_not_configured", string.Join(" ", blockers));
                return (used, null);

            default:
                throw new RequestValidationException([new FieldViolation("channel", "Use PIX_QR ou TERMINAL.")]);
        }
    }

    /// <summary>
    /// Envia a cobrança pendente da conta ao provedor escolhido, com a cobrança travada na mesma
    /// unidade de trabalho. Se o provedor recusa ou não responde, o Pix do banco cai para o QR
    /// estático da unidade e as demais cobranças saem <c>Failed</c>, que o caixa aceita trocar
    /// por outra forma.
    /// </summary>
    private Task SendToProviderAsync(Guid billId, CancellationToken ct) =>
        unitOfWork.RunAsync(async token =>
        {
            // Lida do banco com trava, não das cobranças que esta chamada acabou de salvar.
            var charge = (await db.PaymentCharges.FromSql($"""
                    select * from payment_charge where bill_id = {billId} and status = 'PENDING' for update
                    """).ToListAsync(token)).SingleOrDefault();
            // A pending charge that already carries a provider reference was sent before;
            // resending would start a second charge at the provider, so a repeated start only
            // refreshes the bill.
            if (charge is null || charge.ProviderReference is not null) return 0;
            if (ProviderOf(charge) is not { } provider) return 0;
            RequireScope(charge);

            var code = await db.Bills.AsNoTracking().Where(b => b.Id == billId)
                .Join(db.ServiceSessions.AsNoTracking(), b => b.ServiceSessionId, s => s.Id, (b, s) => s.Code)
                .FirstAsync(token);
            var receiver = charge.IsPixQr ? await settings.PixReceiverAsync(charge.RestaurantUnitId, token) : null;
            var outcome = await provider.StartAsync(ToProvider(charge, $"Conta #{code}", receiver?.Key), token);

            var now = time.GetUtcNow();
            // Null fields in the outcome keep the stored values, so a reply without a reference or
            // payload never erases what was there.
            charge.ProviderReference = outcome.ProviderReference ?? charge.ProviderReference;
            charge.QrPayload = outcome.QrPayload ?? charge.QrPayload;
            charge.UpdatedAt = now;

            switch (outcome.State)
            {
                case ProviderState.Pending:
                case ProviderState.Approved:
                    break;

                // Only a bank Pix charge with a configured receiver is converted to static QR; the
                // provider reference is cleared because the static code is never tracked at the
                // bank, and the expiry is cleared so polling does not close it.
                case var _ when charge.IsPixQr && receiver is not null:
                    // O banco não confirmou a cobrança e ela continua na tela: o caixa
                    // pode recebê-la por QR estático na mesma hora.
                    charge.Provider = ChargeProvider.PixQr;
                    charge.Reference = PixCode.Txid(charge.Id);
                    charge.ProviderReference = null;
                    charge.ExpiresAt = null;
                    charge.QrPayload = PixCode.Build(receiver.Key, receiver.MerchantName, receiver.MerchantCity,
                        charge.AmountCents, charge.Reference);
                    charge.Detail = outcome.State == ProviderState.Unreachable || outcome.Detail is null
                        ? "O banco não respondeu: confirme este Pix no aplicativo do banco."
                        : outcome.Detail + " Confirme este Pix no aplicativo do banco.";
                    break;

                default:
                    charge.Finish(ChargeStatus.Failed, outcome.State == ProviderState.Unreachable
                        ? "Não foi possível falar com a maquininha. Confira se o pedido apareceu nela e cancele-o lá antes de cobrar de novo."
                        : outcome.Detail ?? "A maquininha recusou a cobrança.", now);
                    break;
            }
            // Reread without tracking to publish the bill as it stands in this transaction.
            var refreshed = await db.Bills.AsNoTracking().SingleAsync(b => b.Id == billId, token);
            billing.Publish(refreshed, "bill.charge_updated");
            return 0;
        }, ct);

    public Task<BillResponse> ConfirmAsync(Guid chargeId, string idempotencyKey, CancellationToken ct) =>
        unitOfWork.RunIdempotentAsync("POST /api/v1/payment-charges/{id}/confirm", idempotencyKey,
            new { chargeId }, requiresKey: true, async token =>
            {
                var read = await ReadAsync(chargeId, token);
                if (!read.IsPixQr)
                    throw new BusinessRuleException("charge_confirmed_by_terminal",
                        "Esta cobrança é confirmada pela maquininha, não pelo caixa.");
                // Confirmation is the only way a static QR charge closes as approved, so it
                // applies only while the charge is still pending.
                if (!read.IsPending) throw new ConflictException($"A cobrança já está {Labels(read.Status)}.");
                var approved = await ApproveAsync(chargeId, null, token);
                return await billing.ToResponseAsync(approved, token);
            }, ct);

    /// <summary>
    /// Desiste da cobrança: o provedor é chamado para cancelá-la por lá. Sem resposta, a
    /// cobrança não vira Cancelled sem evidência — ela fica marcada com o pedido de
    /// cancelamento e segue acompanhada até o provedor responder.
    /// </summary>
    public async Task<BillResponse> CancelAsync(Guid chargeId, CancellationToken ct)
    {
        var charge = await ReadAsync(chargeId, ct);
        if (!charge.IsPending) return await billing.GetAsync(charge.BillId, ct);

        var provider = ProviderOf(charge);
        // With no provider resolvable, nothing remote can still collect the charge, so it is
        // treated as cancelled locally.
        var outcome = provider is null
            ? new ProviderOutcome(ProviderState.Cancelled)
            : await provider.CancelAsync(ToProvider(charge, "", null), ct);

        var unreachable = await unitOfWork.RunAsync<string?>(async token =>
        {
            switch (outcome.State)
            {
                case ProviderState.Approved:
                    await ApproveAsync(chargeId, outcome, token);
                    return null;

                case ProviderState.Declined:
                case ProviderState.Cancelled:
                case ProviderState.Failed:
                    await FinishAsync(chargeId, ChargeStatus.Cancelled,
                        $"Cancelada por {tenant.DisplayName}.", charge.ProviderReference, token);
                    return null;

                default:
                    var live = await LockAsync(chargeId, token);
                    if (live.IsPending)
                    {
                        // ??= keeps the first request time, so repeated cancels do not push back
                        // the retry window measured in PollAsync.
                        live.CancelRequestedAt ??= time.GetUtcNow();
                        live.UpdatedAt = time.GetUtcNow();
                    }
                    return outcome.Detail ?? "O provedor não respondeu.";
            }
        }, ct);

        if (unreachable is not null)
            throw new BusinessRuleException("terminal_unreachable", provider is IPixBank
                ? $"{unreachable} A cobrança continua sendo acompanhada e é removida assim que o banco responder."
                : $"{unreachable} Cancele o pedido na maquininha; a cobrança continua sendo acompanhada e é retirada assim que ela responder.");

        return await billing.GetAsync(charge.BillId, ct);
    }

    /// <summary>
    /// Acompanha a cobrança até ela fechar — do serviço em segundo plano, sem requisição por
    /// trás. A cobrança que nunca chegou ao provedor sai <c>Failed</c> depois de um prazo curto;
    /// as demais são consultadas no provedor e só fecham pela resposta dele.
    /// </summary>
    public async Task PollAsync(Guid chargeId, CancellationToken ct)
    {
        var charge = await ReadAsync(chargeId, ct);
        if (!charge.IsPending) return;
        var provider = ProviderOf(charge);
        if (provider is null) return;

        var now = time.GetUtcNow();
        if (charge.ProviderReference is null)
        {
            // A charge without a provider reference is given NeverSentAfter before being failed,
            // leaving room for a send still in flight.
            if (now - charge.CreatedAt < NeverSentAfter) return;
            await unitOfWork.RunAsync(async token =>
            {
                await FinishAsync(chargeId, ChargeStatus.Failed, "A cobrança não chegou à maquininha.", null, token);
                return 0;
            }, ct);
            return;
        }

        var outcome = await provider.CheckAsync(ToProvider(charge, "", null), ct);
        // Computed before the transaction from the unlocked read; the handlers relock and recheck
        // the pending state themselves.
        var expired = charge.ExpiresAt is { } expiresAt && now > expiresAt;
        var withdrawing = charge.CancelRequestedAt is not null
            && (now - charge.CancelRequestedAt.Value).Duration() >= CancelRetry;

        await unitOfWork.RunAsync(async token =>
        {
            switch (outcome.State)
            {
                case ProviderState.Approved:
                    await ApproveAsync(chargeId, outcome, token);
                    break;

                case ProviderState.Declined:
                    await FinishAsync(chargeId, ChargeStatus.Declined,
                        outcome.Detail ?? "Pagamento recusado na maquininha.", charge.ProviderReference, token);
                    break;

                case ProviderState.Cancelled:
                    // A provider cancellation counts as expiry only when nobody asked to cancel
                    // and the local deadline has passed; otherwise it is recorded as a requested
                    // cancellation.
                    var timedOut = charge.CancelRequestedAt is null && expired;
                    await FinishAsync(chargeId, timedOut ? ChargeStatus.Expired : ChargeStatus.Cancelled,
                        timedOut
                            ? charge.IsPixQr
                                ? "Ninguém pagou a tempo: o QR foi removido no banco."
                                : "Ninguém pagou a tempo: o pedido foi retirado da maquininha."
                            : outcome.Detail ?? "Cancelada.",
                        charge.ProviderReference, token);
                    break;

                case ProviderState.Failed:
                    await FinishAsync(chargeId, ChargeStatus.Failed, outcome.Detail,
                        charge.ProviderReference, token);
                    break;

                case ProviderState.Pending:
                case ProviderState.Unreachable:
                    // O pedido ainda corre no provedor: só um pedido de cancelamento antigo deixa
                    // registrado o que o provedor disse.
                    if (!withdrawing) break;
                    var live = await LockAsync(chargeId, token);
                    if (live.IsPending)
                    {
                        live.Detail = outcome.Detail ?? live.Detail;
                        live.UpdatedAt = now;
                    }
                    break;
            }

            return 0;
        }, ct);
    }

    /// <summary>
    /// Fecha a cobrança aprovada e, na mesma unidade de trabalho, lança o recebimento com os
    /// dados do retorno (bandeira, autorização, NSU). Aprovada quando a conta já fechou ou não
    /// deve mais o valor, ela sai <c>Unapplied</c> em vez de virar recebimento.
    /// </summary>
    private async Task<Bill> ApproveAsync(Guid chargeId, ProviderOutcome? outcome, CancellationToken token)
    {
        // The bill is locked before the charge, the same order as in FinishAsync, so concurrent
        // approve and finish calls do not deadlock.
        var billId = await db.PaymentCharges.AsNoTracking().Where(c => c.Id == chargeId)
            .Select(c => c.BillId).SingleAsync(token);
        var bill = await billing.LoadForUpdateAsync(billId, token);
        var charge = await LockAsync(chargeId, token);
        // Rechecked under the lock because a poll, a cancel and a confirmation can all race to
        // close the same charge.
        if (!charge.IsPending)
        {
            // Outra chamada já fechou a cobrança: quem chega depois devolve a conta como está.
            return bill;
        }

        await billing.RecalculateAsync(bill, token);
        var now = time.GetUtcNow();
        charge.CardBrand = outcome?.CardBrand;
        charge.AuthorizationCode = outcome?.AuthorizationCode;
        charge.Nsu = outcome?.Nsu;
        // The approval is recorded as Unapplied rather than overpaying: for example 5000 cents
        // approved against a balance of 3000 stays off the bill for a refund.
        if (bill.Status != BillStatus.Open || charge.AmountCents > bill.BalanceCents)
        {
            charge.Finish(ChargeStatus.Unapplied,
                "Aprovado quando a conta já não devia este valor. Devolva ao cliente pela maquininha ou pelo banco.", now);
            audit.Record("PAYMENT", Aggregate, charge.Id, "Cobrança aprovada sem saldo na conta",
                null, new { BillId = billId, charge.AmountCents, bill.BalanceCents });
            billing.Publish(bill, "bill.charge_updated");
            return bill;
        }

        // O Pix sai na mesma forma pelo QR estático e pelo banco; o cartão e o vale saem na forma
        // que o cliente pagou na maquininha.
        var method = outcome?.Method ?? charge.Method;
        bool shift;
        // The payment is linked to the cash session only if that session is still open at approval
        // time; a session closed meanwhile leaves the payment unlinked.
        if (charge.CashSessionId is { } attachedShift)
            shift = await db.CashSessions.AsNoTracking().AnyAsync(s => s.Id == attachedShift
                && s.Status == CashSessionStatus.Open, token);
        else
            shift = false;
        await payments.ApplyAsync(bill, new PaymentSpec(
            method, charge.AmountCents,
            method == charge.Method ? charge.PaymentCategoryId : null,
            charge.BillSplitPartId,
            shift ? charge.CashSessionId : null,
            Reference: charge.IsPixQr ? $"Pix {outcome?.Nsu ?? charge.Reference}" : charge.ProviderReference ?? charge.Reference,
            CardBrand: outcome?.CardBrand,
            AuthorizationCode: outcome?.AuthorizationCode
                ?? (method == PaymentMethod.Pix ? outcome?.Nsu : null),
            Nsu: outcome?.Nsu,
            Integrated: outcome is not null,
            ChargeId: charge.Id,
            AcquirerCnpj: outcome?.AcquirerCnpj,
            TerminalId: outcome?.TerminalId),
            token);
        charge.Method = method; // Registra a forma em que o dinheiro entrou, não a pedida inicialmente.
        charge.Finish(ChargeStatus.Approved, outcome?.Detail, now);
        return bill;
    }

    private async Task FinishAsync(Guid chargeId, ChargeStatus status, string? detail,
        string? sentAs, CancellationToken token)
    {
        var billId = await db.PaymentCharges.AsNoTracking().Where(c => c.Id == chargeId)
            .Select(c => c.BillId).SingleAsync(token);
        var bill = await billing.LoadForUpdateAsync(billId, token);
        var charge = await LockAsync(chargeId, token);
        if (!charge.IsPending) return;
        // The charge is closed only if its provider reference matches what the caller saw; a
        // mismatch means a send completed in between, and closing would abandon a live provider
        // charge.
        if (charge.ProviderReference != sentAs)
            throw new ConflictException("charge_moved", "A cobrança acabou de chegar à maquininha. Tente de novo.");
        charge.Finish(status, detail, time.GetUtcNow());
        audit.Record(status == ChargeStatus.Cancelled ? "CANCEL" : "UPDATE", Aggregate,
            charge.Id, detail, null, new { status = status.ToWire() });
        billing.Publish(bill, "bill.charge_updated");
    }

    private async Task<PaymentCharge> ReadAsync(Guid chargeId, CancellationToken ct)
    {
        var charge = await db.PaymentCharges.AsNoTracking().FirstOrDefaultAsync(c => c.Id == chargeId, ct)
            ?? throw NotFoundException.Of("Cobrança", chargeId);
        RequireScope(charge);
        return charge;
    }

    private async Task<PaymentCharge> LockAsync(Guid chargeId, CancellationToken ct)
    {
        // Single fails when the id is missing; callers reach this only after ReadAsync found the
        // charge or with an id taken from an existing row.
        var locked = (await db.PaymentCharges.FromSql($"""
            select * from payment_charge where id = {chargeId} for update
            """).ToListAsync(ct)).Single();
        RequireScope(locked);
        return locked;
    }

    /// <summary>
    /// Every read and lock of a charge goes through this check, so the background poller and
    /// request handlers both stay within the current tenant's organization and unit.
    /// </summary>
    private void RequireScope(PaymentCharge charge)
    {
        tenant.RequireSameOrganization(charge.OrganizationId);
        tenant.RequireSameUnit(charge.RestaurantUnitId);
    }

    /// <summary>
    /// Description and Pix key are only needed when starting; cancel and status calls pass empty
    /// values.
    /// </summary>
    private static ProviderCharge ToProvider(PaymentCharge charge, string description, string? pixKey) =>
        new(charge.Id, charge.Reference, charge.ProviderReference, charge.Method,
            charge.AmountCents, description, charge.CreatedAt, pixKey, charge.TerminalDevice);

    private static string Labels(ChargeStatus status) => status switch
    {
        ChargeStatus.Approved => "aprovada",
        ChargeStatus.Declined => "recusada",
        ChargeStatus.Failed => "com falha",
        ChargeStatus.Cancelled => "cancelada",
        ChargeStatus.Expired => "expirada",
        ChargeStatus.Unapplied => "aprovada sem saldo na conta",
        _ => "aguardando"
    };
}
