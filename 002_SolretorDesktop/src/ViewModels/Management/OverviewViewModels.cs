using Solretor.Desktop.Services;

namespace Solretor.Desktop.ViewModels.Management;

/// <summary>
/// One bar of the hourly chart. Honesty marks are first-class on the view model:
/// a FORECAST hour's bar says so in its accessible name and visual — never presented as revenue.
/// Heights are a fraction of the day's maximum, so a period's bars share one honest scale.
/// </summary>
public sealed class HourBarViewModel
{
    public HourBarViewModel(Contracts.HourBucket bucket, long maxCents)
    {
        HourText = $"{bucket.Hour:00}h";
        RevenueCents = bucket.RevenueCents;
        RevenueText = Money.Format(bucket.RevenueCents);
        IsForecast = bucket.Forecast;
        // A non-positive maximum gives zero height instead of dividing by zero; e.g. 5000 cents
        // against a 20000 maximum gives 0.25.
        Fraction = maxCents <= 0 ? 0 : (double)bucket.RevenueCents / maxCents;
        // A forecast bar says so in its spoken name, so a screen reader never announces it as
        // actual revenue.
        AccessibleName = IsForecast ? $"{HourText}: previsão de {RevenueText}" : $"{HourText}: {RevenueText}";
    }

    public string HourText { get; }

    public long RevenueCents { get; }

    public string RevenueText { get; }

    public bool IsForecast { get; }

    /// <summary>Bar height as a fraction of the period's busiest hour (0–1).</summary>
    public double Fraction { get; }

    public string AccessibleName { get; }
}

/// <summary>
/// One kitchen station's row: its preparation time, its tickets and whether it is over the SLA.
/// </summary>
public sealed class StationRowViewModel
{
    /// <param name="slaMinutes">The unit's preparation target; an average above it marks the row.</param>
    /// <param name="isLast">The last row draws no divider under it.</param>
    public StationRowViewModel(Contracts.StationPrep station, int slaMinutes, bool isLast = true)
    {
        Name = station.Name;
        HasPrep = station.AveragePrepSeconds is not null;
        PrepText = station.AveragePrepSeconds is { } seconds ? Labels.Seconds(seconds) : "sem pedidos concluídos";
        TicketsText = station.Tickets == 1 ? "1 pedido" : $"{station.Tickets} pedidos";
        // The same rule as the day's average: strictly above the target, in seconds.
        IsOverSla = station.AveragePrepSeconds is { } average && average > slaMinutes * 60L;
        ShowsDivider = !isLast;
    }

    public string Name { get; }

    public string PrepText { get; }

    public bool HasPrep { get; }

    public string TicketsText { get; }

    public bool IsOverSla { get; }

    public bool ShowsDivider { get; }
}

/// <summary>One row of the top items by revenue.</summary>
public sealed class TopItemRowViewModel
{
    public TopItemRowViewModel(int rank, Contracts.TopItem item, bool isLast = true)
    {
        RankText = rank.ToString();
        Name = item.Name;
        // The quantity shows as a plain count followed by the unit suffix, without locale
        // grouping.
        QuantityText = $"{item.Quantity} un.";
        RevenueText = Money.Format(item.RevenueCents);
        // The default treats a row built alone as the last one, so it draws no divider.
        ShowsDivider = !isLast;
    }

    public string RankText { get; }

    public string Name { get; }

    public string QuantityText { get; }

    public string RevenueText { get; }

    public bool ShowsDivider { get; }
}
