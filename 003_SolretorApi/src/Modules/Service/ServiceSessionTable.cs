namespace Solretor.Api.Modules.Service;

/// Mesa da conta — pertence à ServiceSession; o Service enxerga só o id da RestaurantTable.
public sealed class ServiceSessionTable
{
    public Guid Id { get; set; }
    public Guid OrganizationId { get; set; }
    public Guid ServiceSessionId { get; set; }
    public Guid RestaurantTableId { get; set; }
    public DateTimeOffset JoinedAt { get; set; }
    /// <summary>
    /// Null means the table is still attached to the session; a value marks when it was released.
    /// </summary>
    public DateTimeOffset? ReleasedAt { get; set; }
}
