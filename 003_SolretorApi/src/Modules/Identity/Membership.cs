namespace Solretor.Api.Modules.Identity;

/// <summary>
/// A role held by a person in an organization. A null unit makes it organization-wide; otherwise
/// it covers that unit only. Revoking only clears Active (the row keeps the key occupied, so a later
/// grant reactivates it); a today-only access carries ExpiresAt.
/// </summary>
public sealed class Membership
{
    public Guid Id { get; set; }
    public Guid UserId { get; set; }
    public Guid OrganizationId { get; set; }
    public Guid? RestaurantUnitId { get; set; }
    public string RoleCode { get; set; } = "";
    public bool Active { get; set; } = true;
    public DateTimeOffset CreatedAt { get; set; }

    /// <summary>Null for a fixed access; the end of the access day for a today-only one.</summary>
    public DateTimeOffset? ExpiresAt { get; set; }

    public AppUser User { get; set; } = null!;

    /// <summary>Whether this membership reaches the given unit of the given organization.</summary>
    public bool Covers(Guid organizationId, Guid unitId)
        => OrganizationId == organizationId && (RestaurantUnitId is null || RestaurantUnitId == unitId);

    /// <summary>Active and not yet expired at <paramref name="now"/> (same rule as <see cref="MembershipQueries.InForce"/>).</summary>
    public bool InForceAt(DateTimeOffset now) => Active && (ExpiresAt is null || ExpiresAt > now);
}

public static class MembershipQueries
{
    /// <summary>
    /// The memberships in force at <paramref name="now"/>: active and not expired. Translated to SQL;
    /// an expiry exactly at <paramref name="now"/> has already ended.
    /// </summary>
    public static IQueryable<Membership> InForce(this IQueryable<Membership> memberships, DateTimeOffset now)
        => memberships.Where(m => m.Active && (m.ExpiresAt == null || m.ExpiresAt > now));
}

/// <summary>The "today only" access: it ends with the unit's local calendar day.</summary>
public static class AccessDay
{
    /// <summary>
    /// The last second of the local day that contains <paramref name="now"/> in <paramref name="zone"/>
    /// (23:59:59 local), as an instant. Computed from the next local midnight, so a day shortened or
    /// lengthened by daylight saving still ends at its own midnight.
    /// </summary>
    public static DateTimeOffset EndOf(DateTimeOffset now, TimeZoneInfo zone)
    {
        var localDate = TimeZoneInfo.ConvertTime(now, zone).Date;
        var nextMidnight = DateTime.SpecifyKind(localDate.AddDays(1), DateTimeKind.Unspecified);
        // A midnight skipped by a daylight-saving jump has no offset of its own; the offset just
        // before it is used instead.
        var offset = zone.IsInvalidTime(nextMidnight)
            ? zone.GetUtcOffset(nextMidnight.AddHours(-1))
            : zone.GetUtcOffset(nextMidnight);
        return new DateTimeOffset(nextMidnight, offset).ToUniversalTime().AddSeconds(-1);
    }
}
