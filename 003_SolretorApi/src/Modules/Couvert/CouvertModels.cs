using Solretor.Api.Shared;
using Solretor.ServiceDefaults;

namespace Solretor.Api.Modules.Couvert;

public sealed class CouvertSettings : IVersioned
{
    public Guid Id { get; set; }
    public Guid OrganizationId { get; set; }
    public Guid RestaurantUnitId { get; set; }

    public bool Enabled { get; set; }

    // ---- the fee itself
    public long DefaultAmountCents { get; set; }
    public CouvertBasis Basis { get; set; }
    /// <summary>The window within which a new guest is charged.</summary>
    public TimeOnly DefaultStartsAt { get; set; } = new(20, 0);
    /// <summary>
    /// The defaults give a window from 20:00 to 23:00.
    /// </summary>
    public TimeOnly DefaultEndsAt { get; set; } = new(23, 0);
    /// <summary>
    /// Null leaves no cut-off after which guests are exempt.
    /// </summary>
    public TimeOnly? ExemptAfter { get; set; }
    /// <summary>Age in whole years; null = no age exemption.</summary>
    public int? ExemptChildrenMaxAge { get; set; }
    public bool WaiterMayExempt { get; set; }

    // ---- the hand-over
    public CouvertPayoutMode PayoutMode { get; set; }
    /// <summary>
    /// The share as a fraction, applied through <see cref="Money.ApplyRate"/>.
    /// Used only when <see cref="PayoutMode"/> = Percentage.
    /// </summary>
    public decimal? PayoutRate { get; set; }

    public bool PrintNotice { get; set; } = true;

    public DateTimeOffset UpdatedAt { get; set; }
    /// <summary>
    /// Bumped with each saved change through IVersioned, which also stamps UpdatedAt.
    /// </summary>
    public long Version { get; set; }

    /// <summary>
    /// The share of a collected amount under the payout mode — the whole of it unless
    /// a percentage with a rate applies.
    /// </summary>
    public Money ShareOf(Money collected) => PayoutMode switch
    {
        CouvertPayoutMode.Percentage when PayoutRate is { } rate => collected.ApplyRate(rate),
        _ => collected,
    };
}

/// <summary>
/// An area a set of couvert settings applies to.
/// </summary>
public sealed class CouvertSettingsArea
{
    public Guid Id { get; set; }
    public Guid OrganizationId { get; set; }
    public Guid CouvertSettingsId { get; set; }
    public Guid AreaId { get; set; }
}

/// <summary>
/// A named performance on a given day and time window, with its fee.
/// </summary>
public sealed class CouvertAttraction : IVersioned
{
    public Guid Id { get; set; }
    public Guid OrganizationId { get; set; }
    public Guid RestaurantUnitId { get; set; }

    public string Name { get; set; } = "";
    public DateOnly PerformsOn { get; set; }
    public TimeOnly StartsAt { get; set; }
    public TimeOnly EndsAt { get; set; }

    public long AmountCents { get; set; }
    public bool Active { get; set; } = true;

    public Guid CreatedByUserId { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
    public long Version { get; set; }

    /// <summary>
    /// Whether the window covers an hour — including a show that runs past midnight,
    /// where the window is the pair of ranges either side of it.
    /// </summary>
    public bool Covers(TimeOnly local) => StartsAt <= EndsAt
        ? local >= StartsAt && local < EndsAt
        : local >= StartsAt || local < EndsAt;
}

/// <summary>
/// One recorded couvert charge, of the given <see cref="Kind"/>.
/// </summary>
public sealed class CouvertEntry
{
    public Guid Id { get; set; }
    public Guid OrganizationId { get; set; }
    public Guid RestaurantUnitId { get; set; }

    public CouvertEntryKind Kind { get; set; }

    /// <summary>
    /// Whole cents, the same unit as the settings and attraction amounts.
    /// </summary>
    public long AmountCents { get; set; }

    // Which attraction it belongs to, and on which day.
    public Guid? AttractionId { get; set; }
    public DateOnly? PerformsOn { get; set; }
    /// <summary>
    /// Holds the attraction's name beside its id and day.
    /// </summary>
    public string Attraction { get; set; } = "";

    // What it belongs to.
    public Guid? BillId { get; set; }
    public Guid? ServiceSessionId { get; set; }
    /// <summary>
    /// A charge may point to a bill, a service session or a cash session; all three are nullable.
    /// </summary>
    public Guid? CashSessionId { get; set; }

    /// <summary>
    /// Taken with the drawer.
    /// </summary>
    public bool FromDrawer { get; set; }

    public string? Reason { get; set; }

    public Guid CreatedByUserId { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
}
