/*
 * Exercises how service fees and the couvert accrue and are paid out. An owner client does most of
 * the work, and a freshly created waiter is signed in separately for the waiter-only checks.
 * WaitedBillAsync builds a one-item table, assigns the new waiter to it and returns its bill,
 * while PayAsync posts a payment with a fresh idempotency key. Fees accrue payment by payment in
 * proportion to the amount paid, while the couvert accrues only when the bill closes and is taken
 * back on reopening. Payouts made from the drawer lower that cash session's expected balance.
 */
using System.Net;
using System.Net.Http.Json;
using Solretor.Contracts;
using static Solretor.Tests.Server.DiningCalls;

namespace Solretor.Tests.Server;

public class FeesAndCouvertTests(ServerFixture server) : IClassFixture<ServerFixture>
{
    /// <summary>A new waiter, signed in, serving a new table with the given items.</summary>
    private async Task<(HttpClient Waiter, Guid WaiterId, BillResponse Bill)> WaitedBillAsync(HttpClient owner, long cents, Guid? areaId = null)
    {
        // A random six-character suffix keeps the login unique across tests that share the
        // fixture, and the display name reuses the same six characters.
        var login = "garcom" + Guid.NewGuid().ToString("N")[..6];
        var person = await owner.PostFor<PersonResponse>("people", new PersonRequest("Caio " + login[^6..], login, "senha-do-caio", RoleCodes.Waiter));
        var session = await owner.SessionWithItemsAsync(2, [("Moqueca", cents, 1)], areaId);
        await owner.PutFor<SessionResponse>($"service-sessions/{session.Id}/waiter", new AssignWaiterRequest(person.UserId));
        // The bill is fetched only after the waiter is assigned, and the first test checks that it
        // names that waiter.
        return (await server.SignInAsync(login, "senha-do-caio"), person.UserId, await owner.BillAsync(session.Id));
    }

    /// <summary>
    /// Every payment gets a new Idempotency-Key, so two equal payments are both recorded.
    /// </summary>
    private static Task<BillResponse> PayAsync(HttpClient client, Guid billId, string method, long cents, string? reason = null) =>
        client.PostFor<BillResponse>($"bills/{billId}/payments", new RegisterPaymentRequest(method, cents, Reason: reason), Key());

    [Fact]
    public async Task Service_fees_accrue_to_the_table_waiter_as_the_bill_is_paid_and_are_paid_out_from_the_drawer()
    {
        var owner = await server.SignInAsync();
        var drawer = await owner.DrawerAsync();
        var (waiter, waiterId, bill) = await WaitedBillAsync(owner, 10000);
        // A 10 000 item carries a 1 000 fee here, so the bill totals 11 000 and two payments of 5
        // 500 settle it.
        Assert.Equal((1000L, waiterId), (bill.ServiceFeeCents, bill.WaiterUserId));
        bill = await PayAsync(owner, bill.Id, PaymentMethods.Credit, 5500);
        // Each payment takes its share of the fee in proportion to the amount: 1 000 × 5 500 / 11
        // 000 = 500.
        Assert.Equal(500, bill.Payments[0].ServiceFeeCents);
        await PayAsync(owner, bill.Id, PaymentMethods.Debit, 5500);

        var all = (await owner.GetFromJsonAsync<ServiceFeeSummaryResponse>("api/v1/service-fees"))!;
        var caio = all.Waiters.Single(w => w.WaiterUserId == waiterId);
        // The whole 1 000 accrued stays pending until it is paid out, and the summary is tied to
        // the open drawer.
        Assert.Equal((drawer.Id, 1000L, 1000L), (all.CashSessionId, caio.AccruedCents, caio.PendingCents));
        // Paying 600 from the drawer leaves 1 000 − 600 = 400 pending, and the last assert shows
        // the drawer's expected balance drops by 600.
        all = await owner.PostFor<ServiceFeeSummaryResponse>("service-fees/payouts",
            new PayoutRequest(waiterId, 600, FromDrawer: true, CashSessionId: drawer.Id), Key());
        caio = all.Waiters.Single(w => w.WaiterUserId == waiterId);
        Assert.Equal((600L, 400L), (caio.PaidOutCents, caio.PendingCents));

        // The waiter's own route, read with the waiter's client, returns a single line for that
        // waiter.
        var mine = (await waiter.GetFromJsonAsync<ServiceFeeSummaryResponse>("api/v1/service-fees/mine"))!.Waiters.Single();
        Assert.Equal((waiterId, 1000L, 600L, 400L), (mine.WaiterUserId, mine.AccruedCents, mine.PaidOutCents, mine.PendingCents));
        Assert.Equal(drawer.ExpectedBalanceCents - 600, (await owner.GetFromJsonAsync<CashSessionResponse>($"api/v1/cash/sessions/{drawer.Id}"))!.ExpectedBalanceCents);
    }

    [Fact]
    public async Task The_couvert_of_tonight_s_attraction_is_charged_accrued_on_closing_and_paid_to_the_artist()
    {
        var owner = await server.SignInAsync();
        var area = await owner.PostFor<AreaResponse>("areas", new AreaRequest("Palco"));
        // Tonight's attraction in this area charges 2 000 per person and pays out a fraction of
        // 0.8, which the later 3 200 bears out.
        var attraction = await owner.CouvertTonightAsync(area.Id, 2000, "PERCENTAGE", 0.8m);
        var settings = await owner.GetFromJsonAsync<CouvertSettingsResponse>("api/v1/couvert/settings");
        Assert.Equal((true, "PERCENTAGE", attraction.Id), (settings!.Enabled, settings.PayoutMode, settings.Today!.Id));
        Assert.Contains(await owner.GetFromJsonAsync<CouvertAttractionResponse[]>("api/v1/couvert/attractions") ?? [], a => a.Name == "Trio Forró");
        var drawer = await owner.DrawerAsync();
        // Totals are captured before this sale because other tests on the fixture may already have
        // accrued couvert.
        var before = (await owner.GetFromJsonAsync<CouvertSummaryResponse>("api/v1/couvert"))!;

        var session = await owner.SessionWithItemsAsync(2, [("Petiscos", 3000, 1)], area.Id);
        // The total shows no service fee: 2 people × 2 000 couvert + 3 000 items = 7 000.
        var bill = await owner.BillAsync(session.Id, 0m);
        Assert.Equal((2, 4000L, 7000L), (bill.CouvertPeople, bill.CouvertCents, bill.TotalCents));
        await PayAsync(owner, bill.Id, PaymentMethods.Pix, 7000);
        await owner.PostFor<BillResponse>($"bills/{bill.Id}/close");

        var summary = (await owner.GetFromJsonAsync<CouvertSummaryResponse>("api/v1/couvert"))!;
        // Closing accrues 0.8 × 4 000 = 3 200 for the artist, and all of it is still pending.
        Assert.Equal((drawer.Id, before.AccruedCents + 3200, before.PendingCents + 3200, "Trio Forró"),
            (summary.CashSessionId, summary.AccruedCents, summary.PendingCents, summary.Today.Name));
        summary = await owner.PostFor<CouvertSummaryResponse>("couvert/payouts", new CouvertPayoutRequest(3000, FromDrawer: true, CashSessionId: drawer.Id), Key());
        // Paying 3 000 from the drawer leaves 3 200 − 3 000 = 200 of this sale pending.
        Assert.Equal((before.PaidOutCents + 3000, before.PendingCents + 200), (summary.PaidOutCents, summary.PendingCents));
        Assert.Equal(drawer.ExpectedBalanceCents - 3000, (await owner.GetFromJsonAsync<CashSessionResponse>($"api/v1/cash/sessions/{drawer.Id}"))!.ExpectedBalanceCents);
    }

    [Fact]
    public async Task A_refund_takes_back_its_share_of_the_fee_a_courtesy_earns_none_and_a_payout_stops_at_the_balance()
    {
        var owner = await server.SignInAsync();
        var (_, waiterId, bill) = await WaitedBillAsync(owner, 10000);
        bill = await PayAsync(owner, bill.Id, PaymentMethods.Credit, 3300);
        // Paying 3 300 of the 11 000 bill earns 1 000 × 3 300 / 11 000 = 300 of the fee.
        Assert.Equal(300, bill.Payments[0].ServiceFeeCents);
        bill = await owner.PostFor<BillResponse>($"payments/{bill.Payments[0].Id}/refunds", new RefundRequest(1100, "Prato devolvido"), Key());
        Assert.Equal(200, bill.Payments[0].ServiceFeeCents); // 300 × 1100 / 3300 = 100 back
        // The rest, 11 000 − 3 300 + 1 100 = 8 800, is settled as a courtesy given with a reason,
        // and it carries no fee share.
        bill = await PayAsync(owner, bill.Id, PaymentMethods.Courtesy, 8800, "Cortesia da casa");
        Assert.Equal((0L, (long?)null), (bill.BalanceCents, bill.Payments[1].ServiceFeeCents));

        // Pending is now 200, so 201 is refused and exactly 200 clears it.
        Assert.Equal("payout_exceeds_pending", (await owner.SendRawAsync(HttpMethod.Post, "service-fees/payouts",
            new PayoutRequest(waiterId, 201), Key()).RefusedWith(HttpStatusCode.UnprocessableEntity)).Code);
        var summary = await owner.PostFor<ServiceFeeSummaryResponse>("service-fees/payouts", new PayoutRequest(waiterId, 200, Notes: "Pix"), Key());
        Assert.DoesNotContain(summary.Waiters, w => w.WaiterUserId == waiterId && w.PendingCents != 0);
    }

    [Fact]
    public async Task The_couvert_follows_its_area_its_exemptions_and_the_manager_s_waiver_and_is_reversed_on_reopening_until_closed_again()
    {
        var owner = await server.SignInAsync();
        // This settings request is refused with 400 validation_failed.
        Assert.Equal("validation_failed", (await owner.SendRawAsync(HttpMethod.Put, "couvert/settings",
            new CouvertSettingsRequest(true, 1000, "20:00", "23:00", "PER_PERSON", PayoutMode: "PERCENTAGE")).RefusedWith(HttpStatusCode.BadRequest)).Code);
        var area = await owner.PostFor<AreaResponse>("areas", new AreaRequest("Pista"));
        await owner.CouvertTonightAsync(area.Id, 1000);
        // A table outside the area that has the attraction gets no couvert and no attraction name.
        var elsewhere = await owner.BillAsync((await owner.SessionWithItemsAsync(2, [("Chope", 1200, 1)])).Id, 0m);
        Assert.Equal((0L, (string?)null), (elsewhere.CouvertCents, elsewhere.CouvertAttraction));

        var (waiter, _, bill) = await WaitedBillAsync(owner, 5000, area.Id);
        var charge = $"bills/{bill.Id}/couvert";
        // Exempting 3 people on a two-person table is refused.
        Assert.Equal("business_rule_violation", (await owner.SendRawAsync(HttpMethod.Post, charge, new CouvertChargeRequest(ExemptPeople: 3)).RefusedWith(HttpStatusCode.UnprocessableEntity)).Code);
        // The waiter may not waive the couvert and gets 403, but the owner may, giving a reason.
        Assert.Equal("couvert_waiver_not_allowed", (await waiter.SendRawAsync(HttpMethod.Post, charge, new CouvertChargeRequest(Waived: true)).RefusedWith(HttpStatusCode.Forbidden)).Code);
        bill = await owner.PostFor<BillResponse>(charge, new CouvertChargeRequest(Waived: true, Reason: "Aniversariante"));
        // With the couvert waived, the total is the 5 000 item plus its 500 fee. Restoring it adds
        // 2 × 1 000 = 2 000, making 7 500.
        Assert.Equal((0L, 5500L), (bill.CouvertCents, bill.TotalCents)); // the fee never falls on the couvert
        bill = await owner.PostFor<BillResponse>(charge, new CouvertChargeRequest(Waived: false));
        Assert.Equal((2000L, 7500L), (bill.CouvertCents, bill.TotalCents));

        await PayAsync(owner, bill.Id, PaymentMethods.Debit, 7500);
        // Once the bill is paid, its couvert can no longer be changed.
        Assert.Equal("business_rule_violation", (await owner.SendRawAsync(HttpMethod.Post, charge, new CouvertChargeRequest(ExemptPeople: 1)).RefusedWith(HttpStatusCode.UnprocessableEntity)).Code);
        var before = (await owner.GetFromJsonAsync<CouvertSummaryResponse>("api/v1/couvert"))!.PendingCents;
        await owner.PostFor<BillResponse>($"bills/{bill.Id}/close");
        // Closing adds the full 2 000 to pending. Reopening takes it back, and closing again adds
        // it once more rather than twice.
        Assert.Equal(before + 2000, (await owner.GetFromJsonAsync<CouvertSummaryResponse>("api/v1/couvert"))!.PendingCents);
        await owner.PostFor<SessionResponse>($"service-sessions/{bill.ServiceSessionId}/reopen", new ReopenSessionRequest("Fechada por engano"));
        Assert.Equal(before, (await owner.GetFromJsonAsync<CouvertSummaryResponse>("api/v1/couvert"))!.PendingCents);
        await owner.PostFor<BillResponse>($"bills/{bill.Id}/close");
        Assert.Equal(before + 2000, (await owner.GetFromJsonAsync<CouvertSummaryResponse>("api/v1/couvert"))!.PendingCents);
        // The payout limit is the whole pending balance, so one cent over it is refused.
        Assert.Equal("payout_exceeds_pending", (await owner.SendRawAsync(HttpMethod.Post, "couvert/payouts",
            new CouvertPayoutRequest(before + 2001), Key()).RefusedWith(HttpStatusCode.UnprocessableEntity)).Code);
    }
}

