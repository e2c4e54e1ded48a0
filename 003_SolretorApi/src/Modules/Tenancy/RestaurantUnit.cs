/*
 * Holds the settings of one house of an organization, linked by OrganizationId. Zone() turns the
 * stored Timezone id into a TimeZoneInfo for time calculations.
 */
using Solretor.Api.Shared;

namespace Solretor.Api.Modules.Tenancy;

public sealed class RestaurantUnit : IVersioned
{
    public Guid Id { get; set; }
    public Guid OrganizationId { get; set; }
    public string Slug { get; set; } = "";
    public string Name { get; set; } = "";
    public string Timezone { get; set; } = "America/Sao_Paulo";

    // Fuso da casa; um fuso que o sistema não conhece cai em UTC.
    public TimeZoneInfo Zone()
    {
        try
        {
            return TimeZoneInfo.FindSystemTimeZoneById(Timezone);
        }
        catch (TimeZoneNotFoundException)
        {
            // Only an unknown id falls back to UTC. Any other exception from the lookup still
            // propagates to the caller.
            return TimeZoneInfo.Utc;
        }
    }
    public string Currency { get; set; } = "BRL";
    public decimal ServiceFeeRate { get; set; } = 0.1000m;
    public int ProductionSlaMinutes { get; set; } = 12;
    public bool ShowTableValues { get; set; } = true;
    public string KitchenNotice { get; set; } = "SCREEN";

    /// <summary>
    /// Both bounds are nullable, so a unit can exist with no comanda range set.
    /// </summary>
    public int? ComandaFirst { get; set; }
    public int? ComandaLast { get; set; }
    public bool Active { get; set; } = true;
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
    public long Version { get; set; }
}
