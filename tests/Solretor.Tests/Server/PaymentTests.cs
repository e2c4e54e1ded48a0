/*
 * Tests bills, payments, refunds, payment charges and payment settings against a server wired to
 * simulated card-terminal and bank adapters. PaymentSimulatorsFixture sets a one-second poll and a
 * ten-second approval delay, so a charge stays PENDING long enough to be cancelled, block other
 * calls or be confirmed by hand. BillOfAsync gives each test a fresh bill with one item at a
 * chosen price. SettledAsync waits until the charge monitor moves a charge out of PENDING.
 * Money-moving calls carry an idempotency key from Key, and each test traces the balance in cents
 * after every step.
 */
using System.Net;
using System.Net.Http.Json;
using Solretor.Contracts;
using static Solretor.Tests.Server.DiningCalls;

namespace Solretor.Tests.Server;

/// <summary>
/// The server with the code's own card terminal and Pix bank simulators, polled every second; they approve
/// after ten seconds, so a busy machine still cancels or confirms a charge while it waits.
/// </summary>
public sealed class PaymentSimulatorsFixture : ServerFixture
{
    /// <summary>
    /// Selects the simulators for both the terminal and the bank, polls once per second, and has
    /// the simulators approve after ten seconds.
    /// </summary>
    protected override IEnumerable<string> Settings =>
    [
        "Solretor:Payments:Terminal=simulator", "Solretor:Payments:Bank=simulator",
        "Solretor:Payments:PollSeconds=1", "Solretor:Payments:Simulator:ApproveAfterSeconds=10",
    ];
}

public class PaymentTests(PaymentSimulatorsFixture server) : IClassFixture<PaymentSimulatorsFixture>
{
    /// <summary>
    /// Signs in, opens a session with one "Costela" item at the given price and quantity 1, and
    /// opens a bill for that session.
    /// </summary>
    private async Task<(HttpClient Owner, BillResponse Bill)> BillOfAsync(long cents)
    {
        var owner = await server.SignInAsync();
        var session = await owner.SessionWithItemsAsync(1, [("Costela", cents, 1)]);
        return (owner, await owner.BillAsync(session.Id, 0m));
    }

    /// <summary>
    /// The bill once the charge monitor has moved the charge out of PENDING, read again after that:
    /// a read that crossed the monitor's commit may hold the bill row from before it.
    /// </summary>
    private static async Task<BillResponse> SettledAsync(HttpClient owner, Guid billId, Guid chargeId)
    {
        // Polls every 250 ms for up to 40 s (160 reads), well past the ten-second approval. It
        // stops early once the charge leaves PENDING and reads the bill once more either way.
        for (var waited = 0; waited < 40000; waited += 250)
        {
            var bill = (await owner.GetFromJsonAsync<BillResponse>($"api/v1/bills/{billId}"))!;
            if (bill.Charges!.Single(c => c.Id == chargeId).Status != ChargeStatuses.Pending) break;
            await Task.Delay(250);
        }
        return (await owner.GetFromJsonAsync<BillResponse>($"api/v1/bills/{billId}"))!;
    }

    [Fact]
    public async Task The_cashier_takes_cash_card_pix_and_terminal_payments_and_refunds_one()
    {
        var (owner, bill) = await BillOfAsync(5500);
        var settings = await owner.PutFor<PaymentSettingsResponse>("payment-settings",
            new PaymentSettingsRequest("caixa@bardoporto.com.br", "Bar do Porto", "Recife"));
        // Once these settings are saved, the Pix, terminal and Pix bank flags must all report
        // ready.
        Assert.True(settings.PixReady && settings.TerminalReady && settings.PixBankReady);
        var elo = await owner.PostFor<PaymentCategoryResponse>("payment-categories", new PaymentCategoryRequest("Elo crédito", PaymentMethods.Credit));
        // The category is renamed to "Elo" and moved to display order 9, and the list must show
        // both changes.
        await owner.PutFor<PaymentCategoryResponse>($"payment-categories/{elo.Id}",
            new PaymentCategoryRequest("Elo", PaymentMethods.Credit, DisplayOrder: 9));
        Assert.Contains((await owner.GetFromJsonAsync<PaymentCategoryResponse[]>("api/v1/payment-categories"))!, c => c is { Name: "Elo", DisplayOrder: 9 });

        var drawer = await owner.DrawerAsync();
        // A cash payment of 2000 with 5000 tendered returns 3000 change.
        bill = await owner.PostFor<BillResponse>($"bills/{bill.Id}/payments",
            new RegisterPaymentRequest(PaymentMethods.Cash, 2000, TenderedCents: 5000, CashSessionId: drawer.Id), Key());
        Assert.Equal(3000, bill.Payments[0].ChangeCents);
        bill = await owner.PostFor<BillResponse>($"bills/{bill.Id}/payments",
            new RegisterPaymentRequest(PaymentMethods.Credit, 1000, CategoryId: elo.Id, CardBrand: "elo", Nsu: "123456"), Key());
        // Refunding the whole 1000 credit payment marks it REFUNDED and keeps its category name,
        // so the balance is 5500 − 2000 = 3500.
        bill = await owner.PostFor<BillResponse>($"payments/{bill.Payments[1].Id}/refunds", new RefundRequest(1000, "Cartão errado"), Key());
        Assert.Equal(("REFUNDED", "Elo", 3500L), (bill.Payments[1].Status, bill.Payments[1].CategoryName, bill.BalanceCents));

        bill = await owner.PostFor<BillResponse>($"bills/{bill.Id}/charges",
            new StartChargeRequest(ChargeChannels.Terminal, PaymentMethods.Debit, 2000, TerminalDevice: "SIM-BAR"), Key());
        var terminal = bill.Charges!.Single();
        // Cancelling the pending terminal charge shows it as Cancelled on the bill.
        bill = await owner.PostFor<BillResponse>($"payment-charges/{terminal.Id}/cancel");
        Assert.Equal(ChargeStatuses.Cancelled, bill.Charges!.Single().Status);

        // The Pix QR charge covers the 3500 left. Once the simulated bank approves it, it becomes
        // an integrated Pix payment, the balance reaches 0, and the bill can close.
        bill = await owner.PostFor<BillResponse>($"bills/{bill.Id}/charges", new StartChargeRequest(ChargeChannels.PixQr, PaymentMethods.Pix, 3500), Key());
        var pix = bill.Charges!.Single(c => c.Status == ChargeStatuses.Pending);
        Assert.StartsWith("000201", pix.QrPayload);
        bill = await SettledAsync(owner, bill.Id, pix.Id);
        Assert.Equal(ChargeStatuses.Approved, bill.Charges!.Single(c => c.Id == pix.Id).Status);
        Assert.Equal((PaymentMethods.Pix, true, 0L), (bill.Payments[2].Method, bill.Payments[2].Integrated, bill.BalanceCents));
        Assert.Equal("CLOSED", (await owner.PostFor<BillResponse>($"bills/{bill.Id}/close")).Status);
    }

    [Fact]
    public async Task A_payment_takes_no_more_than_the_balance_left_free_by_a_waiting_charge()
    {
        var (owner, bill) = await BillOfAsync(5000);
        // 5001 exceeds the 5000 bill, a courtesy payment needs a justification, and cash tendered
        // below the amount is refused.
        Assert.Equal("amount_exceeds_balance", (await owner.SendRawAsync(HttpMethod.Post, $"bills/{bill.Id}/payments",
            new RegisterPaymentRequest(PaymentMethods.Credit, 5001), Key()).RefusedWith(HttpStatusCode.UnprocessableEntity)).Code);
        Assert.Equal("justification_required", (await owner.SendRawAsync(HttpMethod.Post, $"bills/{bill.Id}/payments",
            new RegisterPaymentRequest(PaymentMethods.Courtesy, 100), Key()).RefusedWith(HttpStatusCode.UnprocessableEntity)).Code);
        var drawer = await owner.DrawerAsync();
        Assert.Equal("tendered_below_amount", (await owner.SendRawAsync(HttpMethod.Post, $"bills/{bill.Id}/payments",
            new RegisterPaymentRequest(PaymentMethods.Cash, 1000, TenderedCents: 500, CashSessionId: drawer.Id), Key()).RefusedWith(HttpStatusCode.UnprocessableEntity)).Code);

        // While a 3000 charge waits, only 5000 − 3000 = 2000 is free. A 2001 debit is therefore
        // refused, and a second charge or closing the bill fails with charge_pending.
        bill = await owner.PostFor<BillResponse>($"bills/{bill.Id}/charges",
            new StartChargeRequest(ChargeChannels.Terminal, PaymentMethods.Credit, 3000), Key());
        var charge = bill.Charges!.Single();
        Assert.Equal("amount_exceeds_balance", (await owner.SendRawAsync(HttpMethod.Post, $"bills/{bill.Id}/payments",
            new RegisterPaymentRequest(PaymentMethods.Debit, 2001), Key()).RefusedWith(HttpStatusCode.UnprocessableEntity)).Code);
        Assert.Equal("charge_pending", (await owner.SendRawAsync(HttpMethod.Post, $"bills/{bill.Id}/charges",
            new StartChargeRequest(ChargeChannels.Terminal, PaymentMethods.Debit, 1000), Key()).RefusedWith(HttpStatusCode.UnprocessableEntity)).Code);
        Assert.Equal("charge_pending", (await owner.SendRawAsync(HttpMethod.Post, $"bills/{bill.Id}/close").RefusedWith(HttpStatusCode.UnprocessableEntity)).Code);
        // A terminal charge cannot be confirmed by hand, since the terminal confirms it.
        Assert.Equal("charge_confirmed_by_terminal", (await owner.SendRawAsync(HttpMethod.Post,
            $"payment-charges/{charge.Id}/confirm", null, Key()).RefusedWith(HttpStatusCode.UnprocessableEntity)).Code);

        // After approval the payment takes the simulator's VISA brand and the charge's id, and the
        // balance is 5000 − 3000 = 2000.
        bill = await SettledAsync(owner, bill.Id, charge.Id);
        var payment = bill.Payments.Single();
        Assert.Equal((PaymentMethods.Credit, "VISA", charge.Id, 2000L), (payment.Method, payment.CardBrand, payment.ChargeId, bill.BalanceCents));
    }

    [Fact]
    public async Task A_declined_charge_leaves_the_balance_the_cashier_confirms_a_pix_and_refunds_stop_at_what_is_left()
    {
        var (owner, bill) = await BillOfAsync(5013);
        await owner.PutFor<PaymentSettingsResponse>("payment-settings", new PaymentSettingsRequest("12345678000195", "Bar do Porto", "Recife"));
        bill = await owner.PostFor<BillResponse>($"bills/{bill.Id}/charges",
            new StartChargeRequest(ChargeChannels.Terminal, PaymentMethods.Debit, 5013), Key()); // a final 13 is declined
        bill = await SettledAsync(owner, bill.Id, bill.Charges!.Single().Id);
        // The declined charge records no payment, so the balance stays 5013.
        Assert.Equal((ChargeStatuses.Declined, 5013L), (bill.Charges!.Single().Status, bill.BalanceCents));

        bill = await owner.PostFor<BillResponse>($"bills/{bill.Id}/charges", new StartChargeRequest(ChargeChannels.PixQr, PaymentMethods.Pix, 2000), Key());
        var pix = bill.Charges!.Single(c => c.Status == ChargeStatuses.Pending).Id;
        // Confirming the Pix charge by hand records a non-integrated Pix payment of 2000, leaving
        // 3013. Confirming it again is a conflict.
        bill = await owner.PostFor<BillResponse>($"payment-charges/{pix}/confirm", null, Key());
        Assert.Equal((PaymentMethods.Pix, false, 3013L), (bill.Payments.Single().Method, bill.Payments.Single().Integrated, bill.BalanceCents));
        Assert.Equal("conflict", (await owner.SendRawAsync(HttpMethod.Post, $"payment-charges/{pix}/confirm", null, Key()).RefusedWith(HttpStatusCode.Conflict)).Code);

        var drawer = await owner.DrawerAsync();
        bill = await owner.PostFor<BillResponse>($"bills/{bill.Id}/payments",
            new RegisterPaymentRequest(PaymentMethods.Cash, 3013, CashSessionId: drawer.Id), Key());
        var paid = bill.Payments[1].Id;
        var refund = Key();
        // The same refund is sent twice with one key and applied once. Refunded is 1013, 3013 −
        // 1013 = 2000 stays refundable, the payment stays CAPTURED, and the balance is back at
        // 1013.
        await owner.PostFor<BillResponse>($"payments/{paid}/refunds", new RefundRequest(1013, "Item faltou"), refund);
        bill = await owner.PostFor<BillResponse>($"payments/{paid}/refunds", new RefundRequest(1013, "Item faltou"), refund);
        Assert.Equal(("CAPTURED", 1013L, 2000L, 1013L), (bill.Payments[1].Status, bill.RefundedCents, bill.Payments[1].RefundableCents, bill.BalanceCents));
        // 2001 exceeds the 2000 still refundable on that payment.
        Assert.Equal("refund_exceeds_payment", (await owner.SendRawAsync(HttpMethod.Post, $"payments/{paid}/refunds",
            new RefundRequest(2001, "Demais"), Key()).RefusedWith(HttpStatusCode.UnprocessableEntity)).Code);
        var cash = (await owner.GetFromJsonAsync<CashSessionResponse>($"api/v1/cash/sessions/{drawer.Id}"))!;
        // The drawer's expected balance gained the 3013 cash payment and lost the 1013 refund.
        Assert.Equal(drawer.ExpectedBalanceCents + 3013 - 1013, cash.ExpectedBalanceCents);
    }

    [Fact]
    public async Task Payment_settings_and_categories_refuse_what_the_cashier_could_not_use()
    {
        var owner = await server.SignInAsync();
        // A Pix key the server cannot accept is refused, and so are settings without a merchant
        // city.
        Assert.Equal("pix_key_invalid", (await owner.SendRawAsync(HttpMethod.Put, "payment-settings",
            new PaymentSettingsRequest("não é chave", "Bar", "Recife")).RefusedWith(HttpStatusCode.UnprocessableEntity)).Code);
        Assert.Equal("pix_merchant_city_required", (await owner.SendRawAsync(HttpMethod.Put, "payment-settings",
            new PaymentSettingsRequest("+5581999990000", "Bar", null)).RefusedWith(HttpStatusCode.UnprocessableEntity)).Code);
        // Cash cannot get an extra category. A malformed acquirer CNPJ fails request validation
        // with 400 and this message.
        Assert.Equal("payment_category_method_not_allowed", (await owner.SendRawAsync(HttpMethod.Post, "payment-categories",
            new PaymentCategoryRequest("Dinheiro 2", PaymentMethods.Cash)).RefusedWith(HttpStatusCode.UnprocessableEntity)).Code);
        Assert.Equal("CNPJ da credenciadora inválido.", (await owner.SendRawAsync(HttpMethod.Post, "payment-categories",
            new PaymentCategoryRequest("Débito", PaymentMethods.Debit, AcquirerCnpj: "123")).RefusedWith(HttpStatusCode.BadRequest)).Violations![0].Message);
        var cash = (await owner.GetFromJsonAsync<PaymentCategoryResponse[]>("api/v1/payment-categories"))!.Single(c => c.Method == PaymentMethods.Cash);
        // The cash category cannot be deactivated.
        Assert.Equal("payment_category_required", (await owner.SendRawAsync(HttpMethod.Put, $"payment-categories/{cash.Id}",
            new PaymentCategoryRequest(cash.Name, cash.Method, Active: false)).RefusedWith(HttpStatusCode.UnprocessableEntity)).Code);

        var (_, bill) = await BillOfAsync(1000);
        var voucher = await owner.PostFor<PaymentCategoryResponse>("payment-categories", new PaymentCategoryRequest("Alelo", PaymentMethods.Voucher));
        // A credit payment that names a voucher category is refused as a mismatch.
        Assert.Equal("payment_category_mismatch", (await owner.SendRawAsync(HttpMethod.Post, $"bills/{bill.Id}/payments",
            new RegisterPaymentRequest(PaymentMethods.Credit, 1000, CategoryId: voucher.Id), Key()).RefusedWith(HttpStatusCode.UnprocessableEntity)).Code);
    }
}

