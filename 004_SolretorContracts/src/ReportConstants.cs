/*
 * Defines string codes for report periods and for the comparison baselines, such as the previous
 * week or the same-weekday average.
 */
namespace Solretor.Contracts;

public static class ReportPeriods
{
    public const string Today = "TODAY";
    public const string Week = "WEEK";
    public const string Month = "MONTH";
}

public static class ReportComparisons
{
    public const string SameWeekdayAverage = "SAME_WEEKDAY_AVERAGE";
    public const string PreviousWeek = "PREVIOUS_WEEK";
    public const string PreviousSevenDays = "PREVIOUS_SEVEN_DAYS";
    public const string PreviousMonth = "PREVIOUS_MONTH";
}
