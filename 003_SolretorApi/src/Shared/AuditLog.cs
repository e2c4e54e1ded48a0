namespace Solretor.Api.Shared;

/// <summary>
/// One entry of the audit trail: who did what to which record, why, and the state before and
/// after. Rows are only ever inserted; nothing in the server updates or deletes them.
/// </summary>
public sealed class AuditLog
{
    public Guid Id { get; set; }
    public Guid OrganizationId { get; set; }

    /// <summary>
    /// Null for organization-wide entries, which every unit of the organization lists.
    /// </summary>
    public Guid? RestaurantUnitId { get; set; }

    /// <summary>
    /// Not named UserId on purpose: the model's ambient foreign keys would tie it to app_user,
    /// and entries must survive the user they name.
    /// </summary>
    public Guid? ActorUserId { get; set; }

    /// <summary>The actor's subject at the time, kept as text so the entry reads on its own.</summary>
    public string ActorSubject { get; set; } = "";

    /// <summary>One of <see cref="AuditActions"/>.</summary>
    public string Action { get; set; } = "";
    public string EntityType { get; set; } = "";
    public Guid? EntityId { get; set; }
    public string? Reason { get; set; }

    /// <summary>JSON snapshots (jsonb); null when there was no state on that side.</summary>
    public string? BeforeState { get; set; }
    public string? AfterState { get; set; }

    public string? CorrelationId { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
}
