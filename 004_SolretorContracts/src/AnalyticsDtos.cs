/*
 * Carries one report response: revenue and average ticket with optional reference values and
 * comparison labels, table counts, average prep seconds beside an SLA in minutes, couvert amounts
 * and people, plus hourly, station and top-item lists.
 */
using System.ComponentModel.DataAnnotations;

namespace Solretor.Contracts;

/// <summary>
/// Money fields are whole cents as long; Period and both comparison strings carry WireValues
/// attributes naming ReportPeriods and ReportComparisons.
/// </summary>
public sealed record DayViewResponse(
    [property: WireValues(typeof(ReportPeriods))]
    string Period,
    DateTimeOffset From,
    DateTimeOffset To,
    string Timezone,
    long RevenueCents,
    long? ReferenceRevenueCents,
    [property: WireValues(typeof(ReportComparisons))]
    string RevenueComparison,
    long ClosedBills,
    long? AverageTicketCents,
    long? ReferenceAverageTicketCents,
    [property: WireValues(typeof(ReportComparisons))]
    string AverageTicketComparison,
    int OccupiedTables,
    int ActiveTables,
    long? AveragePrepSeconds,
    int SlaMinutes,
    long CouvertCents,
    int CouvertChargedPeople,
    int CouvertExemptPeople,
    IReadOnlyList<HourBucket> Hourly,
    IReadOnlyList<StationPrep> Stations,
    IReadOnlyList<TopItem> TopItems);
