namespace Solretor.Licensing;

/// <summary>
/// The clock's high-water mark: the latest time ever seen, from the wall clock, the stored mark
/// or the license's issue date. The mark never falls, so turning the clock back gains nothing.
/// </summary>
public static class ClockGuard
{
    public static ClockObservation Observe(DateTimeOffset wallNow, DateTimeOffset? mark, DateTimeOffset? issuedAt)
    {
        var known = Later(mark, issuedAt);
        return known is { } floor && wallNow < floor
            ? new ClockObservation(floor, true, floor)
            : new ClockObservation(wallNow, false, wallNow);
    }

    /// <summary>
    /// Moves a persisted mark towards an observed one by no more than the time measured in
    /// between, and never back.
    /// </summary>
    public static DateTimeOffset BoundedAdvance(DateTimeOffset persisted, DateTimeOffset observed, TimeSpan elapsed)
    {
        if (observed <= persisted) return persisted;
        var limit = persisted + elapsed;
        return observed < limit ? observed : limit;
    }

    private static DateTimeOffset? Later(DateTimeOffset? a, DateTimeOffset? b) =>
        a is null ? b : b is null ? a : a > b ? a : b;
}
