using Solretor.Api.Infrastructure;
using Solretor.Api.Shared;
using Solretor.Contracts;
using Microsoft.EntityFrameworkCore;

namespace Solretor.Api.Modules.Audit;

/// <summary>
/// Read side of the audit trail: an owner/manager consults what changed, why and by whom.
/// This slice only queries and never records.
/// </summary>
public sealed class AuditQueries(MesaDbContext db, TenantContext tenant)
{
    /// <summary>Most recent entries in the caller's unit, optionally narrowed to one entity kind.</summary>
    public async Task<IReadOnlyList<AuditEntryResponse>> ListAsync(string? entityType, int? limit, CancellationToken ct)
    {
        var unitId = tenant.UnitId;
        var organizationId = tenant.OrganizationId;
        // An absent limit means 100, and any value is held to 1..500, so 0 or a negative still
        // returns one row.
        var take = Math.Clamp(limit ?? 100, 1, 500);

        // Entries with no unit are organization-wide and show in every unit of that organization.
        var query = db.AuditLogs.AsNoTracking()
            .Where(a => a.OrganizationId == organizationId && (a.RestaurantUnitId == unitId || a.RestaurantUnitId == null));

        // A blank or whitespace filter is treated as no filter.
        if (!string.IsNullOrWhiteSpace(entityType))
            query = query.Where(a => a.EntityType == entityType);

        // Id breaks ties between equal timestamps so the order is stable.
        return await query.OrderByDescending(a => a.CreatedAt).ThenByDescending(a => a.Id).Take(take)
            .Select(a => new AuditEntryResponse(
                a.Id, a.Action, a.EntityType, a.EntityId, a.ActorSubject, a.Reason, a.CorrelationId, a.CreatedAt))
            .ToListAsync(ct);
    }
}
