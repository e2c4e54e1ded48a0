/*
 * Walks bills through the server's routes as the signed-in owner: statement, service fee,
 * adjustments, couvert, splits, payments, closing and reopening. Each test builds its own session
 * through helpers on the shared fixture and then checks cent totals. The worked sums below follow
 * from the rates and rounding the server applies. Refusals are read through SendRawAsync and
 * RefusedWith, which assert both the HTTP status and the error code.
 */
using System.Net;
using System.Net.Http.Json;
using Solretor.Contracts;

namespace Solretor.Tests.Server;

public class BillingTests(ServerFixture server) : IClassFixture<ServerFixture>
{
    /// <summary>
    /// Each entry is name, unit cents and quantity: 2 × 3000 + 4000 gives a 10000 subtotal.
    /// </summary>
    private static readonly (string, long, int)[] Dinner = [("Moqueca", 3000, 2), ("Caipirinha", 4000, 1)];

    [Fact]
    public async Task A_table_gets_its_bill_adjusted_split_paid_closed_and_reopened()
    {
        var owner = await server.SignInAsync();
        var area = await owner.PostFor<AreaResponse>("areas", new AreaRequest("Varanda"));
        // Sets a couvert of 1500 per person for the area, so the session's two people owe 3000.
        await owner.CouvertTonightAsync(area.Id, 1500);
        var session = await owner.SessionWithItemsAsync(2, Dinner, area.Id);

        var statement = await owner.PostFor<ConsumptionStatementResponse>($"service-sessions/{session.Id}/statement");
        Assert.Equal([("Moqueca", 2, 6000L), ("Caipirinha", 1, 4000L)], statement.Lines.Select(l => (l.Description, l.Quantity, l.TotalCents)));
        // The fee of 1000 is 10% of 10000, and 10000 + 1000 + 3000 = 14000.
        Assert.Equal((10000, 1000, 3000, 14000), (statement.SubtotalCents, statement.ServiceFeeCents, statement.CouvertCents, statement.TotalCents));

        var bill = await owner.BillAsync(session.Id);
        Assert.Equal(("Trio Forró", 2, 3000L, 14000L), (bill.CouvertAttraction, bill.CouvertPeople, bill.CouvertCents, bill.TotalCents));
        // Changing the rate needs a reason; the 12% rate is used in the recomputation below.
        await owner.PutFor<BillResponse>($"bills/{bill.Id}/service-fee", new ServiceFeeRequest(0.12m, "Combinado com a mesa"));
        await owner.PostFor<BillResponse>($"bills/{bill.Id}/adjustments", new AdjustmentRequest(AdjustmentKinds.Discount, 1000, "Aniversário"));
        await owner.PostFor<BillResponse>($"bills/{bill.Id}/adjustments", new AdjustmentRequest(AdjustmentKinds.Surcharge, 500, "Rolha"));
        // Three people now owe the couvert, replacing the session's two.
        bill = await owner.PostFor<BillResponse>($"bills/{bill.Id}/couvert", new CouvertChargeRequest(People: 3));
        // (10000 − 1000 + 500) = 9500; 12% of it = 1140; couvert 3 × 1500 = 4500.
        Assert.Equal((1000, 500, 1140, 4500, 15140, 15140),
            (bill.BillDiscountCents, bill.SurchargeCents, bill.ServiceFeeCents, bill.CouvertCents, bill.TotalCents, bill.BalanceCents));

        // 10000 + 5140 matches the 15140 balance exactly.
        bill = await owner.PostFor<BillResponse>($"bills/{bill.Id}/split",
            new SplitRequest(SplitMethods.ByAmount, Parts: [new AmountPart("Ana", 10000), new AmountPart("Bia", 5140)]));
        // Each part is paid its own amount against its own part id, which settles every part.
        foreach (var (part, method) in bill.Splits.Zip([PaymentMethods.Credit, PaymentMethods.Debit]))
            bill = await owner.PostFor<BillResponse>($"bills/{bill.Id}/payments",
                new RegisterPaymentRequest(method, part.AmountCents, BillSplitPartId: part.Id), Guid.NewGuid().ToString());
        Assert.All(bill.Splits, p => Assert.True(p.Settled));

        bill = await owner.PostFor<BillResponse>($"bills/{bill.Id}/close");
        Assert.Equal(("CLOSED", 0L), (bill.Status, bill.BalanceCents));
        // Closing the bill also closes its session, and the closed bill can still be found by
        // session id.
        Assert.Equal(SessionStatuses.Closed, (await owner.GetFromJsonAsync<SessionResponse>($"api/v1/service-sessions/{session.Id}"))!.Status);
        var read = (await owner.GetFromJsonAsync<BillResponse>($"api/v1/bills?serviceSessionId={session.Id}"))!;
        Assert.Equal((bill.Id, "CLOSED"), (read.Id, read.Status));

        await owner.PostFor<SessionResponse>($"service-sessions/{session.Id}/reopen", new ReopenSessionRequest("Cliente voltou"));
        bill = (await owner.GetFromJsonAsync<BillResponse>($"api/v1/service-sessions/{session.Id}/bill"))!;
        // Reopening makes the bill OPEN again, with the earlier payments still counted.
        Assert.Equal(("OPEN", 15140L, 15140L), (bill.Status, bill.TotalCents, bill.PaidCents));
    }

    [Fact]
    public async Task Rates_round_half_up_over_the_discounted_base_and_a_discount_cannot_pass_the_bill()
    {
        var owner = await server.SignInAsync();
        var session = await owner.SessionWithItemsAsync(1, [("Picanha", 3333, 1)]);
        // Asks for the bill at a 0.125 rate.
        var bill = await owner.BillAsync(session.Id, 0.125m);
        Assert.Equal((417, 3750), (bill.ServiceFeeCents, bill.TotalCents)); // 416.625 → 417

        // A rate with five decimal places is refused by validation, not by a business rule.
        Assert.Equal("validation_failed", (await owner.SendRawAsync(HttpMethod.Put, $"bills/{bill.Id}/service-fee",
            new ServiceFeeRequest(0.12345m, "Taxa quebrada")).RefusedWith(HttpStatusCode.BadRequest)).Code);
        // A rate discount is taken from the items: 10% of 3333 = 333.
        await owner.PostFor<BillResponse>($"bills/{bill.Id}/adjustments", new AdjustmentRequest(AdjustmentKinds.Discount, 0, "Fidelidade", 0.1m));
        bill = await owner.PostFor<BillResponse>($"bills/{bill.Id}/adjustments", new AdjustmentRequest(AdjustmentKinds.Surcharge, 101, "Embalagem"));
        // (3333 − 333 + 101) = 3101; 12.5% = 387.625 → 388.
        Assert.Equal((333, 101, 388, 3489), (bill.BillDiscountCents, bill.SurchargeCents, bill.ServiceFeeCents, bill.TotalCents));

        // A 3200 discount on top of the 333 already taken would exceed the 3333 of items, so it is
        // refused and the total stays 3489.
        Assert.Equal("business_rule_violation", (await owner.SendRawAsync(HttpMethod.Post, $"bills/{bill.Id}/adjustments",
            new AdjustmentRequest(AdjustmentKinds.Discount, 3200, "Demais")).RefusedWith(HttpStatusCode.UnprocessableEntity)).Code);
        Assert.Equal(3489, (await owner.GetFromJsonAsync<BillResponse>($"api/v1/bills/{bill.Id}"))!.TotalCents);
    }

    [Fact]
    public async Task A_bill_closes_only_when_paid_and_with_no_item_sent_since_the_pre_bill()
    {
        var owner = await server.SignInAsync();
        var session = await owner.SessionWithItemsAsync(1, [("Feijoada", 5000, 1)]);
        var bill = await owner.BillAsync(session.Id);
        // 5000 plus the 10% fee.
        Assert.Equal(5500, bill.TotalCents);
        // Nothing is paid yet, so closing is refused.
        Assert.Equal("outstanding_balance", (await owner.SendRawAsync(HttpMethod.Post, $"bills/{bill.Id}/close").RefusedWith(HttpStatusCode.UnprocessableEntity)).Code);

        await owner.PostFor<BillResponse>($"bills/{bill.Id}/payments", new RegisterPaymentRequest(PaymentMethods.Credit, 5500), "p-" + bill.Id);
        // Once a payment is registered, the fee can no longer change.
        Assert.Equal("service_fee_locked", (await owner.SendRawAsync(HttpMethod.Put, $"bills/{bill.Id}/service-fee",
            new ServiceFeeRequest(0m, "Sem taxa")).RefusedWith(HttpStatusCode.Conflict)).Code);

        var order = await owner.PostFor<OrderResponse>("orders", new CreateOrderRequest(session.Id));
        // Reuses the product of the first order's first item.
        var feijoada = (await owner.GetFromJsonAsync<OrderResponse[]>($"api/v1/orders?serviceSessionId={session.Id}"))![0].Items[0].ProductId;
        await owner.PostFor<OrderResponse>($"orders/{order.Id}/items", new AddItemRequest(feijoada, 1));
        await owner.PostFor<OrderResponse>($"orders/{order.Id}/submit", null, Guid.NewGuid().ToString());
        // An item submitted after the pre-bill makes the bill stale, so closing is refused.
        Assert.Equal("bill_outdated", (await owner.SendRawAsync(HttpMethod.Post, $"bills/{bill.Id}/close").RefusedWith(HttpStatusCode.UnprocessableEntity)).Code);
        var again = await owner.BillAsync(session.Id);
        // A fresh bill covers two feijoadas with the fee, 11000, less the 5500 already paid.
        Assert.Equal((11000L, 5500L), (again.TotalCents, again.BalanceCents));
    }

    [Fact]
    public async Task Splits_cover_the_open_balance_to_the_cent_and_stay_once_a_part_is_paid()
    {
        var owner = await server.SignInAsync();
        var session = await owner.SessionWithItemsAsync(2, [("Vinho", 6001, 1), ("Queijos", 4000, 1)]);
        // A zero rate leaves 6001 + 4000 = 10001 to split.
        var bill = await owner.BillAsync(session.Id, 0m);

        bill = await owner.PostFor<BillResponse>($"bills/{bill.Id}/split", new SplitRequest(SplitMethods.Equal, Shares: 3));
        // 10001 / 3 leaves two cents over, and they go one each to the first two shares.
        Assert.Equal([3334L, 3334L, 3333L], bill.Splits.Select(p => p.AmountCents));
        // 5000 + 5000 falls one cent short of 10001.
        Assert.Equal("split_mismatch", (await owner.SendRawAsync(HttpMethod.Post, $"bills/{bill.Id}/split",
            new SplitRequest(SplitMethods.ByAmount, Parts: [new AmountPart("Ana", 5000), new AmountPart("Bia", 5000)])).RefusedWith(HttpStatusCode.UnprocessableEntity)).Code);

        // Ana shares the wine with Bia, who also takes the cheese: 3001 | 3000 + 4000.
        var (wine, cheese) = (bill.Lines[0].Id, bill.Lines[1].Id);
        bill = await owner.PostFor<BillResponse>($"bills/{bill.Id}/split", new SplitRequest(SplitMethods.ByItem,
            People: [new PersonPart("Ana", [wine]), new PersonPart("Bia", [wine, cheese])]));
        // The two parts again sum to the 10001 balance.
        Assert.Equal([3001L, 7000L], bill.Splits.Select(p => p.AmountCents));
        // Bia's part lists both lines it covers, in the order requested.
        Assert.Equal([wine, cheese], bill.Splits[1].LineIds);

        await owner.PostFor<BillResponse>($"bills/{bill.Id}/payments",
            new RegisterPaymentRequest(PaymentMethods.Debit, 3001, BillSplitPartId: bill.Splits[0].Id), "s-" + bill.Id);
        // With one part paid, the split can no longer be replaced.
        Assert.Equal("split_locked", (await owner.SendRawAsync(HttpMethod.Post, $"bills/{bill.Id}/split",
            new SplitRequest(SplitMethods.Equal)).RefusedWith(HttpStatusCode.Conflict)).Code);
    }
}

