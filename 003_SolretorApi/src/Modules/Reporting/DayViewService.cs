using Solretor.Api.Infrastructure;
using Solretor.Api.Modules.Billing;
using Solretor.Api.Modules.Ordering;
using Solretor.Api.Modules.Production;
using Solretor.Api.Modules.Restaurant;
using Solretor.Api.Modules.Service;
using Solretor.Api.Modules.Tenancy;
using Solretor.Api.Shared;
using Solretor.Contracts;
using Solretor.ServiceDefaults;
using Microsoft.EntityFrameworkCore;

namespace Solretor.Api.Modules.Reporting;

/// <summary>Monta o "check-in" (<c>docs/12-dashboard.md</c>).
///
/// Reutiliza só as fontes que já contabilizam os valores, sem lógica paralela: o faturamento
/// é a soma das contas fechadas (<see cref="Bill"/> grava ali total e quebra de couvert), o
/// ticket médio, o couvert e seus isentos saem da mesma conta, o tempo de preparo vem dos
/// tickets de produção concluídos e os produtos mais vendidos vêm dos itens gravados
/// (<see cref="OrderItem"/> carrega o nome do produto na hora do pedido).
///
/// A referência de "no mesmo momento" pertence a cada período:
/// <list type="bullet">
/// <item>DIA compara o faturamento até agora com a média das mesmas horas, até o mesmo instante,
///   das quatro semanas anteriores — e a faixa de horas passa a antever o restante do dia com esse
///   mesmo padrão;</item>
/// <item>SEMANA e MÊS comparam com o período equivalente anterior, até o mesmo instante.</item>
/// </list>
/// Todo o calendário é o do horário da unidade (fuso, <c>docs/12-dashboard.md</c> §4): um dia
/// de funcionamento é por definição local, e o instante atual vem de
/// <see cref="TimeProvider"/> (o gancho de teste existente).</summary>
public sealed class DayViewService(MesaDbContext db, TenantContext tenant, TimeProvider time)
{
    /// <summary>Semanas anteriores que formam a referência do dia. Quatro, não uma: o dia da semana
    /// é o principal fator de variação de movimento, e a primeira semana do mês costuma ser fraca —
    /// uma referência de uma semana só desenharia esses dias como queda</summary>
    public const int ReferenceWeeks = 4;

    /// <summary>Primeira hora sempre mostrada na faixa de horas; vendas mais cedo a estendem</summary>
    public const int FirstHour = 11;

    /// <summary>Última hora sempre mostrada na faixa de horas; vendas mais tarde a estendem</summary>
    public const int LastHour = 22;

    /// <summary>Linhas de cada ranking — leitura de balcão, não relatório</summary>
    public const int TopItems = 5;

    public async Task<DayViewResponse> BuildAsync(string? period, CancellationToken ct)
    {
        // A missing or blank period means today. Other values are trimmed and upper-cased before
        // parsing, so "week" and " WEEK " are the same.
        var wanted = string.IsNullOrWhiteSpace(period)
            ? ReportPeriod.Today
            : WireEnum.Parse<ReportPeriod>(period.Trim().ToUpperInvariant());

        var unitId = tenant.UnitId;

        var unit = await db.RestaurantUnits.AsNoTracking().FirstOrDefaultAsync(u => u.Id == unitId, ct)
            ?? throw NotFoundException.Of("Unidade", unitId);
        var zone = unit.Zone();

        // The current instant is read once here. Every boundary below comes from this clock, so
        // all queries share the same "now".
        var clock = new LocalClock(zone, time.GetUtcNow());

        // This is the local calendar date of the unit, not the UTC date. Near midnight the two can
        // differ.
        var today = clock.Now.Date;

        // The week window includes today plus the six days before it, which makes seven local
        // days.
        var fromLocal = wanted switch
        {
            ReportPeriod.Today => today,
            ReportPeriod.Week => today.AddDays(-6),
            _ => new DateTime(today.Year, today.Month, 1),
        };
        var periodStart = clock.Instant(fromLocal);
        var now = clock.UtcNow;
        // This duration is reused to size the reference windows, so they match the length of the
        // current period so far.
        var elapsed = now - periodStart;

        var sales = await SalesAsync(unitId, periodStart, now, ct);
        var revenue = Total(sales);

        string revenueComparison;
        string? ticketComparison;
        long? referenceRevenue;
        long? referenceTicket;

        switch (wanted)
        {
            case ReportPeriod.Today:
                revenueComparison = "SAME_WEEKDAY_AVERAGE";

                var weeks = new List<long>();
                for (var week = 1; week <= ReferenceWeeks; week++)
                {
                    // Each reference window starts at local midnight of the same weekday 7·week
                    // days back and lasts exactly as long as today has run so far. The windows
                    // then cover the same stretch of the day that today has covered.
                    var winStart = clock.Instant(today.AddDays(-7 * week));
                    var winSales = await SalesAsync(unitId, winStart, winStart + elapsed, ct);
                    // A week with no closed bill is left out rather than counted as zero, so a day
                    // the unit was shut does not pull the reference down.
                    if (winSales.Count > 0) weeks.Add(Total(winSales));
                }
                // The average runs only over weeks that had sales. For example, 120000 and 100000
                // cents with two empty weeks gives 110000, not 55000.
                referenceRevenue = weeks.Count == 0 ? null : Average(weeks.Sum(), weeks.Count);

                ticketComparison = "PREVIOUS_WEEK";
                var prevWeekStart = clock.Instant(today.AddDays(-7));
                // The ticket reference uses only the previous week's matching window, not the
                // four-week average used for revenue.
                referenceTicket = AverageTicket(await SalesAsync(
                    unitId, prevWeekStart, prevWeekStart + elapsed, ct));
                break;

            case ReportPeriod.Week:
                revenueComparison = ticketComparison = "PREVIOUS_SEVEN_DAYS";
                {
                    // This is the seven days before the current window, ending at the same local
                    // moment one week ago.
                    var prev = await SalesAsync(unitId,
                        clock.Instant(fromLocal.AddDays(-7)),
                        clock.Instant(clock.Now.AddDays(-7)), ct);
                    referenceRevenue = prev.Count == 0 ? null : Total(prev);
                    referenceTicket = AverageTicket(prev);
                }
                break;

            default:
                revenueComparison = ticketComparison = "PREVIOUS_MONTH";
                {
                    // AddMonths clamps to the last valid day, so on the 31st the previous window
                    // ends on the last day of the shorter month, at the current local time.
                    var prev = await SalesAsync(unitId,
                        clock.Instant(fromLocal.AddMonths(-1)),
                        clock.Instant(clock.Now.AddMonths(-1)), ct);
                    referenceRevenue = prev.Count == 0 ? null : Total(prev);
                    referenceTicket = AverageTicket(prev);
                }
                break;
        }

        var (stations, prepSeconds) = await StationsAsync(unitId, periodStart, now, ct);

        var activeTables = await db.RestaurantTables.AsNoTracking()
            .Where(t => t.RestaurantUnitId == unitId && t.Active)
            .Select(t => t.Id).ToListAsync(ct);
        // Distinct keeps a table with several unreleased session links counted once. Only
        // currently active tables of this unit are considered.
        var liveNow = await db.ServiceSessionTables.AsNoTracking()
            .Where(l => activeTables.Contains(l.RestaurantTableId) && l.ReleasedAt == null)
            .Select(l => l.RestaurantTableId).Distinct().CountAsync(ct);

        return new DayViewResponse(
            Period: WireEnum.ToWire(wanted),
            From: periodStart,
            To: now,
            Timezone: unit.Timezone,
            RevenueCents: revenue,
            ReferenceRevenueCents: referenceRevenue,
            RevenueComparison: revenueComparison,
            ClosedBills: sales.Count,
            AverageTicketCents: AverageTicket(sales),
            ReferenceAverageTicketCents: referenceTicket,
            AverageTicketComparison: ticketComparison,
            OccupiedTables: liveNow,
            ActiveTables: activeTables.Count,
            AveragePrepSeconds: prepSeconds.Count == 0 ? null : Average(prepSeconds.Sum(), prepSeconds.Count),
            SlaMinutes: unit.ProductionSlaMinutes,
            CouvertCents: sales.Aggregate(Money.Zero, (total, s) => total.Plus(Money.OfCents(s.CouvertCents))).Cents,
            CouvertChargedPeople: sales.Sum(s => s.CouvertPeople - s.CouvertExemptPeople),
            CouvertExemptPeople: sales.Sum(s => s.CouvertExemptPeople),
            Hourly: await HourlyAsync(unitId, wanted, sales, clock, today, fromLocal, ct),
            Stations: stations,
            TopItems: await TopItemsAsync(unitId, periodStart, now, ct));
    }

    /// <summary>O que a faixa de horas desenha e onde ela começa a ser antecipação. Para o dia, o
    /// passado é o que venderam e as horas seguintes à atual são a média das mesmas horas nas
    /// semanas anteriores que tiveram venda; para semana e mês, cada hora é a média diária do
    /// período até agora</summary>
    private async Task<IReadOnlyList<HourBucket>> HourlyAsync(Guid unitId, ReportPeriod period,
        IReadOnlyList<Sale> sales, LocalClock clock, DateTime today, DateTime fromLocal, CancellationToken ct)
    {
        var actual = ByHour(sales, clock);
        var forecast = new long[24];
        var isForecast = new bool[24];

        if (period == ReportPeriod.Today)
        {
            var weeks = 0;
            var reference = new long[24];
            for (var week = 1; week <= ReferenceWeeks; week++)
            {
                var day = today.AddDays(-7 * week);
                var sameDay = await SalesAsync(unitId, clock.Instant(day), clock.Instant(day.AddDays(1)), ct);
                if (sameDay.Count == 0) continue;

                weeks++;
                var hours = ByHour(sameDay, clock);
                for (var h = 0; h < 24; h++)
                    reference[h] = Money.OfCents(reference[h]).Plus(Money.OfCents(hours[h])).Cents;
            }

            // Forecast starts at the hour after the current one. The current hour keeps its
            // partial actual value, and earlier hours are never forecast.
            for (var h = clock.Now.Hour + 1; h < 24; h++)
            {
                isForecast[h] = true;
                // The sum is divided by the number of reference weeks with sales, matching how the
                // revenue reference skips empty weeks.
                forecast[h] = weeks == 0 ? 0 : Average(reference[h], weeks);
            }
        }
        else
        {
            // Today counts as one day. A week is always 7, and a month is today's day of the
            // month, so 350000 cents at hour 20 over 7 days shows 50000.
            var daysSoFar = (clock.Now.Date - fromLocal.Date).Days + 1;
            for (var h = 0; h < 24; h++) actual[h] = Average(actual[h], daysSoFar);
        }

        var begin = FirstHour;
        var end = LastHour;
        // Any hour with a nonzero actual or forecast value widens the fixed 11–22 band, so early
        // or late sales are never cut off.
        for (var h = 0; h < 24; h++)
        {
            if (actual[h] > 0 || forecast[h] > 0)
            {
                begin = Math.Min(begin, h);
                end = Math.Max(end, h);
            }
        }

        var rows = new List<HourBucket>();
        for (var h = begin; h <= end; h++)
            rows.Add(new HourBucket(h, isForecast[h] ? forecast[h] : actual[h], isForecast[h]));
        return rows;
    }

    /// <summary>Faturamento das contas fechadas cujo fechamento caiu entre <paramref name="start"/>
    /// e <paramref name="end"/>. O que faz uma conta entrar no período é o fechamento, nunca a
    /// abertura da conta</summary>
    private async Task<IReadOnlyList<Sale>> SalesAsync(Guid unitId, DateTimeOffset start, DateTimeOffset end, CancellationToken ct)
    {
        // Bills are selected by closing time. A bill opened in an earlier period but closed inside
        // this one counts here.
        var rows = await db.Bills.AsNoTracking()
            .Where(b => b.RestaurantUnitId == unitId
                && b.Status == BillStatus.Closed && b.ClosedAt >= start && b.ClosedAt < end)
            .Select(b => new { b.ClosedAt, b.TotalCents, b.CouvertCents, b.CouvertPeople, b.CouvertExemptPeople })
            .ToListAsync(ct);

        // The ClosedAt comparisons in the filter exclude rows with null ClosedAt, so Value is
        // present for every row returned.
        return rows.Select(b => new Sale(b.ClosedAt!.Value, b.TotalCents, b.CouvertCents,
            b.CouvertPeople, b.CouvertExemptPeople)).ToList();
    }

    private static long[] ByHour(IEnumerable<Sale> sales, LocalClock clock)
    {
        var buckets = new long[24];
        foreach (var sale in sales)
        {
            // Hours use the unit's local time, so a bill closed at 23:30 UTC can fall in an
            // earlier local hour.
            var hour = clock.Local(sale.ClosedAt).Hour;
            // Sums go through Money so cent arithmetic follows the same rules as billing, rather
            // than plain long addition.
            buckets[hour] = Money.OfCents(buckets[hour]).Plus(Money.OfCents(sale.TotalCents)).Cents;
        }
        return buckets;
    }

    private static long Total(IEnumerable<Sale> sales) =>
        sales.Aggregate(Money.Zero, (total, s) => total.Plus(Money.OfCents(s.TotalCents))).Cents;

    /// <summary>Sem ao menos uma conta a comparação é "sem base", não ticket zero</summary>
    private static long? AverageTicket(IReadOnlyList<Sale> sales) => sales.Count == 0
        ? null
        : Average(
            sales.Aggregate(Money.Zero, (total, s) => total.Plus(Money.OfCents(s.TotalCents)).Minus(Money.OfCents(s.CouvertCents))).Cents,
            sales.Count);

    /// <summary>Média arredonda meio-para-longe-de-zero: inteiros para a soma do frontend e sem o
    /// viés do arredondamento para par em períodos curtos. Sem itens, a média é zero</summary>
    public static long Average(long total, long count) =>
        count == 0 ? 0 : (long)Decimal.Round((decimal)total / count, 0, MidpointRounding.AwayFromZero);

    private sealed record Sale(DateTimeOffset ClosedAt, long TotalCents, long CouvertCents, int CouvertPeople, int CouvertExemptPeople);

    private async Task<(IReadOnlyList<StationPrep> Stations, List<long> Seconds)> StationsAsync(
        Guid unitId, DateTimeOffset start, DateTimeOffset end, CancellationToken ct)
    {
        var rows = await db.ProductionTickets.AsNoTracking()
            .Where(t => t.RestaurantUnitId == unitId
                && t.CompletedAt >= start && t.CompletedAt < end)
            .Select(t => new { t.ProductionStationId, t.CreatedAt, t.CompletedAt })
            .ToListAsync(ct);

        var seconds = rows
            .Select(t => new { t.ProductionStationId, Sec = Math.Max(0, (long)(t.CompletedAt!.Value - t.CreatedAt).TotalSeconds) })
            .ToList();

        // Only active stations get a row. Tickets from inactive stations still count in the
        // overall average, because Seconds is built from every ticket.
        var stations = await db.ProductionStations.AsNoTracking()
            .Where(s => s.RestaurantUnitId == unitId && s.Active)
            .OrderBy(s => s.DisplayOrder).ThenBy(s => s.Code)
            .ToListAsync(ct);

        return (
            stations.Select(station =>
            {
                // A station with no completed tickets gets a null average rather than zero, so it
                // reads as no data.
                var times = seconds.Where(s => s.ProductionStationId == station.Id).Select(s => s.Sec).ToList();
                return new StationPrep(station.Id, station.Name,
                    times.Count == 0 ? null : Average(times.Sum(), times.Count), times.Count);
            }).ToList(),
            seconds.Select(s => s.Sec).ToList());
    }

    /// <summary>Produtos de maior faturamento entre os itens enviados no período</summary>
    private async Task<IReadOnlyList<TopItem>> TopItemsAsync(Guid unitId, DateTimeOffset start, DateTimeOffset end, CancellationToken ct) =>
        await db.OrderItems.AsNoTracking()
            .Join(db.CustomerOrders.AsNoTracking(), item => item.OrderId, order => order.Id, (item, order) => new { item, order })
            .Where(x => x.order.RestaurantUnitId == unitId
                && x.item.Status != OrderStatus.Draft && x.item.Status != OrderStatus.Cancelled
                && x.item.SubmittedAt >= start && x.item.SubmittedAt < end)
            .GroupBy(x => x.item.ProductId, x => x.item)
            .OrderByDescending(g => g.Sum(i => i.TotalPriceCents))
            .Select(g => new TopItem(g.Key, g.Max(i => i.ProductName), g.Sum(i => i.Quantity),
                g.Sum(i => i.TotalPriceCents)))
            .Take(TopItems)
            .ToListAsync(ct);

    /// <summary>O calendário do período inteiro é o da unidade, lido de um único instante. As
    /// conversões usam sempre o fuso da unidade, então nada passa por <c>DateTimeKind.Local</c>,
    /// que depende do fuso do SO</summary>
    private sealed class LocalClock
    {
        private readonly TimeZoneInfo zone;

        public LocalClock(TimeZoneInfo zone, DateTimeOffset utcNow)
        {
            this.zone = zone;
            UtcNow = utcNow;
            // Now is local wall time with no offset. It must go through Instant to become an
            // instant again.
            Now = TimeZoneInfo.ConvertTime(utcNow, this.zone).DateTime;
        }

        /// <summary>Instante do recorte. O fim do período vem dele, não de um relógio lido de novo</summary>
        public DateTimeOffset UtcNow { get; }

        public DateTime Now { get; }

        public DateTime Local(DateTimeOffset instant) => TimeZoneInfo.ConvertTime(instant, zone).DateTime;

        /// <summary>Converte um horário local da unidade em instante. Um horário inexistente (salto
        /// do início do horário de verão) avança de meia em meia hora até o primeiro horário válido</summary>
        public DateTimeOffset Instant(DateTime local)
        {
            // Unspecified kind makes the time be read as the unit's wall clock, never converted
            // through the server's time zone.
            var date = DateTime.SpecifyKind(local, DateTimeKind.Unspecified);
            while (zone.IsInvalidTime(date)) date = date.AddMinutes(30);
            // The offset is taken for the adjusted date, so a time shifted past a daylight-saving
            // gap gets the offset in force after the jump.
            return new DateTimeOffset(date, zone.GetUtcOffset(date)).ToUniversalTime();
        }
    }
}
