/*
 * Runs one cash shift through the desk's cash screen. The owner signs in with Desk and opens a
 * shift with 100,00, then calls the API directly to serve a table a couvert and a dish, paid in
 * cash and by Pix on that shift. The screen then records a supply and a withdrawal, pays out a
 * waiter's service fee and the couvert, and counts each method with the drawer one real short
 * before closing. Desk stops live updates, so the test awaits PendingRefresh or runs
 * RefreshCommand itself whenever server-side changes must appear.
 */
using System.Net.Http.Json;
using Solretor.Contracts;
using Solretor.Desktop.Services;
using Solretor.Desktop.ViewModels;
using Solretor.Tests.Server;

namespace Solretor.Tests.Desktop;

public class DesktopCashTests(ServerFixture server) : IClassFixture<ServerFixture>
{
    [Fact]
    public async Task D9_a_shift_is_opened_moved_paid_out_and_closed_with_a_count_per_method()
    {
        // The till has no screen for registers: it opens the one the setup made.
        await using var desk = await Desk.SignInAsync(server);
        var cash = await desk.OpenAsync<CashViewModel>("cash");
        // Waits for the refresh the page started when it opened, before typing into it.
        await cash.PendingRefresh;
        cash.OpeningBalanceText = "100,00";
        await cash.OpenShiftCommand.ExecuteAsync(null);
        Assert.True(cash.HasOpenShift, cash.ErrorMessage);

        // A table with tonight's couvert and a service fee, paid in cash and by Pix on this shift.
        var api = desk.Services.Api;
        var area = await api.CreateAreaAsync(new AreaRequest("Varanda"));
        var table = await api.CreateTableAsync(new TableRequest(area.Id, "V1"));
        // The attraction spans an hour either side of now in the unit's time zone, so couvert
        // applies to this session.
        var now = TimeZoneInfo.ConvertTime(DateTimeOffset.UtcNow, TimeZoneInfo.FindSystemTimeZoneById(desk.Shell.Context.Unit!.Timezone));
        await api.SaveCouvertSettingsAsync(new CouvertSettingsRequest(true, 1500, "20:00", "23:00", "PER_PERSON", AreaIds: [area.Id]));
        await api.SaveCouvertAttractionAsync(new CouvertAttractionRequest(DateOnly.FromDateTime(now.DateTime), "Trio Forró",
            now.AddHours(-1).ToString("HH:mm"), now.AddHours(1).ToString("HH:mm"), 1500));
        var station = await api.CreateStationAsync(new ProductionStationRequest("COZ", "Cozinha"));
        var category = await api.CreateCategoryAsync(new CategoryRequest("Pratos"));
        var dish = await api.CreateProductAsync(new ProductRequest(category.Id, "MOQ", "Moqueca", BasePriceCents: 10000, DefaultStationCode: station.Code));
        var session = await api.OpenSessionAsync(new OpenSessionRequest(SessionKinds.DineIn, [table.Id], 2, null, null));
        var order = await api.CreateOrderAsync(new CreateOrderRequest(session.Id, Items: [new AddItemRequest(dish.Id, 1)]));
        await api.SubmitOrderAsync(order.Id, Guid.NewGuid());
        var bill = await api.GenerateBillAsync(session.Id);
        // The fee and couvert are checked before paying, so the payouts below have something
        // pending.
        Assert.True(bill.ServiceFeeCents > 0 && bill.CouvertCents > 0, $"taxa {bill.ServiceFeeCents}, couvert {bill.CouvertCents}");
        await api.RegisterPaymentAsync(bill.Id, new RegisterPaymentRequest(PaymentMethods.Cash, 5000, CashSessionId: cash.Current!.Id), Guid.NewGuid());
        // Pix pays the rest of the total, leaving nothing owed so the bill can close.
        await api.RegisterPaymentAsync(bill.Id, new RegisterPaymentRequest(PaymentMethods.Pix, bill.TotalCents - 5000, CashSessionId: cash.Current.Id), Guid.NewGuid());
        await api.CloseBillAsync(bill.Id);
        await cash.RefreshCommand.ExecuteAsync(null);

        cash.MovementAmountText = "50,00";
        cash.MovementReason = "Reforço de troco";
        await cash.AddMovementCommand.ExecuteAsync(null);
        cash.MovementKind = cash.MovementKinds.Single(k => k.Code == "WITHDRAWAL");
        cash.MovementAmountText = "20,00";
        cash.MovementReason = "Sangria";
        await cash.AddMovementCommand.ExecuteAsync(null);
        // The non-payment movements in order: the opening balance of 10000, the supply of 5000
        // made with the screen's default kind, and the withdrawal stored as -2000.
        Assert.Equal([10000, 5000, -2000], cash.Current.Movements.Where(m => m.Kind != "PAYMENT").Select(m => m.AmountCents));
        Assert.Equal(cash.Current.Movements.Count, cash.Movements.Count);

        Assert.True(cash.PayoutFromDrawer && cash.Counts.Count > 1, cash.ErrorMessage);
        cash.SelectedWaiter = Assert.Single(cash.Waiters, w => w.PendingCents > 0);
        await cash.PayoutCommand.ExecuteAsync(null);
        Assert.True(cash.Fees is { PendingCents: 0, PaidOutCents: > 0 }, cash.ErrorMessage);
        await cash.CouvertPayoutCommand.ExecuteAsync(null);
        // Two seated people at 1500 each.
        Assert.True(cash.Couvert is { PendingCents: 0, PaidOutCents: 3000 }, cash.ErrorMessage);
        await cash.PendingRefresh;

        // The drawer is counted one real short; Pix is counted as expected.
        foreach (var count in cash.Counts.Where(c => c.IsCountable))
            count.CountedText = MoneyInput.Format(count.ExpectedCents - (count.IsDrawer ? 100 : 0));
        // Each countable line was typed back as its expected amount, less 100 cents on the drawer,
        // so the total difference is -100.
        Assert.Equal(-100, cash.CountedDifferenceCents);
        cash.CloseNotes = "Faltou um real";
        // Set before closing, so the assertion after close shows that closing turns it off.
        cash.CouvertPayoutFromDrawer = true;
        await cash.CloseShiftCommand.ExecuteAsync(null);
        // No drawer is left to pay from.
        Assert.False(cash.PayoutFromDrawer || cash.CouvertPayoutFromDrawer);
        Assert.True(cash.HasClosedDivergence, cash.ErrorMessage);
        Assert.Equal(-100, cash.LastClosed!.TotalDifferenceCents);
        Assert.Contains(cash.LastClosed.Conference, l => l.Method == PaymentMethods.Pix && l.DifferenceCents == 0);
        // Only the drawer line differs, so exactly one conference row is divergent.
        Assert.Single(cash.ClosedConference, row => row.IsDivergent);
        Assert.False(cash.HasOpenShift);
    }
}
