/*
 * Tests the day-view report through its route. The class shares one database, so each test reads a
 * baseline first and asserts on the deltas that its own sales add. DayAsync appends the period as
 * a query only when one is given.
 */
using System.Net;
using System.Net.Http.Json;
using Solretor.Contracts;

namespace Solretor.Tests.Server;

public class ReportTests(ServerFixture server) : IClassFixture<ServerFixture>
{
    [Fact]
    public async Task A19_the_day_view_counts_the_days_closed_bills_by_hour()
    {
        var owner = await server.SignInAsync();
        // The baseline absorbs sales already made by other tests in this class.
        var before = await DayAsync(owner, "TODAY");
        await SaleFlow.OpenCashAsync(owner);
        await SaleFlow.SellAsync(owner, 4_500);
        await SaleFlow.SellAsync(owner, 3_000);

        var day = await DayAsync(owner, "TODAY");
        Assert.Equal(("TODAY", "SAME_WEEKDAY_AVERAGE"), (day.Period, day.RevenueComparison));
        // 4,500 + 3,000 = 7,500 cents added by the two closed bills.
        Assert.Equal(before.RevenueCents + 7_500, day.RevenueCents);
        Assert.Equal(before.ClosedBills + 2, day.ClosedBills);
        // This is integer division, for example 7,500 / 2 = 3,750. Any remainder is dropped.
        Assert.Equal(day.RevenueCents / day.ClosedBills, day.AverageTicketCents);
        // Forecast hours are left out, so only recorded hours must add up to the day's revenue.
        Assert.Equal(day.RevenueCents, day.Hourly.Where(h => !h.Forecast).Sum(h => h.RevenueCents));
        Assert.Null(day.ReferenceRevenueCents);
    }

    [Fact]
    public async Task Only_closed_bills_count_and_a_week_spreads_its_hours_over_seven_days()
    {
        var owner = await server.SignInAsync();
        var before = await DayAsync(owner, null);
        // The bill is generated but never paid or closed, so it must not count.
        var (session, _) = await SaleFlow.OrderAsync(owner, 9_900);
        await owner.PostFor<BillResponse>($"service-sessions/{session.Id}/bill", new GenerateBillRequest(0m));
        var today = await DayAsync(owner, null);
        Assert.Equal((before.RevenueCents, before.ClosedBills), (today.RevenueCents, today.ClosedBills));

        var week = await DayAsync(owner, "week");
        Assert.Equal(("WEEK", "PREVIOUS_SEVEN_DAYS"), (week.Period, week.RevenueComparison));
        // The week starts six days before today and runs seven days inclusive.
        Assert.Equal(today.From.AddDays(-6), week.From);
        Assert.Equal(today.RevenueCents, week.RevenueCents);
        // Each weekly hour is today's recorded revenue for that hour divided by 7 and rounded away
        // from zero. An hour absent today counts as 0, and 10,000 gives 1,429. This holds because
        // the previous line shows that all of the week's revenue is today's.
        Assert.All(week.Hourly, h => Assert.Equal(
            (long)Math.Round(today.Hourly.FirstOrDefault(t => t.Hour == h.Hour && !t.Forecast)?.RevenueCents / 7m ?? 0, MidpointRounding.AwayFromZero),
            h.RevenueCents));
    }

    [Fact]
    public async Task An_unknown_period_is_refused_naming_it()
    {
        var owner = await server.SignInAsync();
        // The rejected period is quoted in the message. The lowercase "week" above comes back as
        // "WEEK".
        var refusal = await owner.GetAsync("api/v1/reports/day-view?period=XYZ").RefusedWith(HttpStatusCode.UnprocessableEntity);
        Assert.Equal("invalid_value", refusal.Code);
        Assert.Contains("'XYZ'", refusal.Message);
    }

    private static Task<DayViewResponse> DayAsync(HttpClient owner, string? period) =>
        owner.GetAsync("api/v1/reports/day-view" + (period is null ? "" : "?period=" + period)).Ok<DayViewResponse>();
}
