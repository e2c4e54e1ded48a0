using Solretor.Api.Infrastructure;
using Solretor.ServiceDefaults;

namespace Solretor.Api.Shared;

/// <summary>
/// Adds audit entries to the request's <see cref="MesaDbContext"/>. Nothing is written here: the
/// entry is saved by the same SaveChanges (and inside the same transaction) as the change it
/// describes, so an audited change and its entry commit or roll back together.
/// </summary>
public sealed class AuditWriter(MesaDbContext db, TenantContext tenant, CorrelationId correlation, TimeProvider time)
{
    /// <summary>Longer reasons are cut, so a pasted text cannot bloat the trail.</summary>
    private const int MaxReason = 1000;

    /// <summary>
    /// Records an entry for the authenticated user, in the request's organization and, when one
    /// is resolved, its unit.
    /// </summary>
    public void Record(
        string action,
        string entityType,
        Guid? entityId = null,
        string? reason = null,
        object? before = null,
        object? after = null)
        => RecordAs(tenant.OrganizationId, tenant.UnitIdOrNull, tenant.UserId, tenant.Subject,
            action, entityType, entityId, reason, before, after);

    /// <summary>
    /// Records an entry for an explicit actor and scope, for work done before a tenant context
    /// exists (first-run setup, sign-in).
    /// </summary>
    public void RecordAs(
        Guid organizationId,
        Guid? restaurantUnitId,
        Guid? actorUserId,
        string actorSubject,
        string action,
        string entityType,
        Guid? entityId = null,
        string? reason = null,
        object? before = null,
        object? after = null)
    {
        var entry = new AuditLog
        {
            Id = Guid.CreateVersion7(),
            OrganizationId = organizationId,
            RestaurantUnitId = restaurantUnitId,
            ActorUserId = actorUserId,
            ActorSubject = actorSubject,
            Action = action,
            EntityType = entityType,
            EntityId = entityId,
            Reason = string.IsNullOrWhiteSpace(reason) ? null
                : reason.Length > MaxReason ? reason[..MaxReason] : reason,
            BeforeState = before is null ? null : MesaJson.Serialize(before),
            AfterState = after is null ? null : MesaJson.Serialize(after),
            CorrelationId = correlation.Value,
            CreatedAt = time.GetUtcNow(),
        };
        db.AuditLogs.Add(entry);
    }
}
