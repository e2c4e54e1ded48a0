namespace Solretor.Api.Modules.Backup;

public static class Retention
{
    // Given the files that exist, says which ones to delete, always
    // keeping the newest file of each of the last `keepDaily` days and
    // of each of the last `keepWeekly` ISO weeks.
    public static IReadOnlyList<string> Expired(IReadOnlyList<(string Name, DateTime At)> files, int keepDaily, int keepWeekly)
    {
        // Newest first, so First() in each day or week group below is that period's newest file.
        // Grouping keeps this order, so Take counts the most recent periods that actually have
        // files, not calendar days.
        var ordered = files.OrderByDescending(f => f.At).ToList();
        var keep = new HashSet<string>(StringComparer.Ordinal);

        foreach (var day in ordered.GroupBy(f => f.At.Date).Take(keepDaily))
            keep.Add(day.First().Name);

        // ISO week-year, not calendar year: a file on a Jan 1 that falls in week 53 groups with
        // the previous December.
        foreach (var week in ordered.GroupBy(f => (System.Globalization.ISOWeek.GetYear(f.At), Week: System.Globalization.ISOWeek.GetWeekOfYear(f.At))).Take(keepWeekly))
            keep.Add(week.First().Name);

        // A file kept by both rules appears once in the set; with both limits zero, every file is
        // returned.
        return ordered.Where(f => !keep.Contains(f.Name)).Select(f => f.Name).ToList();
    }
}
