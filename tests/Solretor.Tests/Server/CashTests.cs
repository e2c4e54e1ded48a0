/*
 * Drives the cash-session routes end to end through a signed-in owner. A session is opened with a
 * float and given manual movements. It is then closed against counted amounts for each payment
 * method, and the close queues a report print job. All tests share one server fixture, so each
 * opens its own session through SaleFlow and checks only records carrying that session's id, such
 * as the single pending print job that references it.
 */
using System.Net;
using System.Net.Http.Json;
using Solretor.Contracts;

namespace Solretor.Tests.Server;

public class CashTests(ServerFixture server) : IClassFixture<ServerFixture>
{
    [Fact]
    public async Task A17_a_turn_is_opened_moved_counted_and_closed_and_its_report_is_queued()
    {
        var owner = await server.SignInAsync();
        var open = await SaleFlow.OpenCashAsync(owner, floatCents: 10_000);
        Assert.Equal("OPEN", open.Status);
        await owner.PostFor<CashSessionResponse>($"cash/sessions/{open.Id}/movements", new CashMovementRequest("SUPPLY", 5_000, "Reforço de troco"));
        var moved = await owner.PostFor<CashSessionResponse>($"cash/sessions/{open.Id}/movements", new CashMovementRequest("WITHDRAWAL", 2_000, "Sangria"));
        // The opening float comes first among the movements, then the supply, then the withdrawal
        // with its sign flipped. The expected balance is 10 000 + 5 000 − 2 000 = 13 000.
        Assert.Equal([10_000, 5_000, -2_000], moved.Movements.Select(m => m.AmountCents));
        Assert.Equal(13_000, moved.ExpectedBalanceCents);

        var count = new CloseCashSessionRequest(12_800, "Faltou troco", [new MethodCount(PaymentMethods.Pix, 300)]);
        var closed = await owner.PostFor<CashSessionResponse>($"cash/sessions/{open.Id}/close", count);

        Assert.Equal("CLOSED", closed.Status);
        // The cash difference is counted minus expected: 12 800 − 13 000 = −200. The total adds
        // the Pix line, counted 300 against an expected 0, so −200 + 300 = 100.
        Assert.Equal(-200, closed.DifferenceCents);
        Assert.Equal(100, closed.TotalDifferenceCents);
        Assert.Contains(closed.Conference, l => l.Method == PaymentMethods.Cash && l is { ExpectedCents: 13_000, CountedCents: 12_800, DifferenceCents: -200 });
        Assert.Contains(closed.Conference, l => l.Method == PaymentMethods.Pix && l is { ExpectedCents: 0, CountedCents: 300, DifferenceCents: 300 });
        var jobs = await owner.GetFromJsonAsync<List<PrintJobResponse>>("api/v1/print-jobs?status=PENDING");
        // Earlier tests on this fixture leave pending jobs too, so the report is picked out by the
        // session id, and exactly one must match.
        var report = Assert.Single(jobs!, j => j.ReferenceId == open.Id);
        Assert.Equal("CASH_REPORT", report.DocumentType);
        Assert.Equal(-200, System.Text.Json.JsonDocument.Parse(report.Payload).RootElement.GetProperty("differenceCents").GetInt64());
    }

    [Fact]
    public async Task A_register_holds_one_turn_and_only_manual_money_is_typed_into_it()
    {
        var owner = await server.SignInAsync();
        var open = await SaleFlow.OpenCashAsync(owner);
        // A second open on the same register while this turn is still open is refused with 409.
        Assert.Equal("cash_session_already_open", (await owner.PostAsJsonAsync("api/v1/cash/sessions", new OpenCashSessionRequest(open.CashRegisterId, 0)).RefusedWith(HttpStatusCode.Conflict)).Code);
        // Only manual movement types are accepted, so a PAYMENT typed by hand is refused with 422.
        Assert.Equal("business_rule_violation", (await owner.PostAsJsonAsync($"api/v1/cash/sessions/{open.Id}/movements",
            new CashMovementRequest("PAYMENT", 500, "Venda")).RefusedWith(HttpStatusCode.UnprocessableEntity)).Code);
    }

    [Fact]
    public async Task A_close_needs_a_reason_for_a_difference_counts_each_method_as_itself_and_happens_once()
    {
        var owner = await server.SignInAsync();
        var open = await SaleFlow.OpenCashAsync(owner, floatCents: 1_000);
        var close = $"api/v1/cash/sessions/{open.Id}/close";
        // Counting 900 against a float of 1 000 with no reason is refused.
        Assert.Equal("divergence_requires_justification", (await owner.PostAsJsonAsync(close, new CloseCashSessionRequest(900)).RefusedWith(HttpStatusCode.UnprocessableEntity)).Code);
        var pix = (await owner.GetFromJsonAsync<List<PaymentCategoryResponse>>("api/v1/payment-categories"))!.First(c => c.Method == PaymentMethods.Pix);
        // A Debit count that names the Pix category is refused, because each method is counted
        // only under its own category.
        var debitAsPix = new CloseCashSessionRequest(1_000, null, [new MethodCount(PaymentMethods.Debit, 0, pix.Id)]);
        Assert.Equal("payment_category_mismatch", (await owner.PostAsJsonAsync(close, debitAsPix).RefusedWith(HttpStatusCode.UnprocessableEntity)).Code);
        // The refused closes leave the session open, so the valid close below succeeds and the
        // repeated close then gets 409.
        Assert.Equal("OPEN", (await owner.GetFromJsonAsync<CashSessionResponse>($"api/v1/cash/sessions/{open.Id}"))!.Status);

        await owner.PostFor<CashSessionResponse>($"cash/sessions/{open.Id}/close", new CloseCashSessionRequest(1_000));
        await owner.PostAsJsonAsync(close, new CloseCashSessionRequest(1_000)).RefusedWith(HttpStatusCode.Conflict);
    }
}
