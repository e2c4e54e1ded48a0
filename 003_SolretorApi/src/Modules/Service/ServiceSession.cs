/*
 * Stores one dining-room account as a persistence entity, scoped by organization and restaurant
 * unit. It records who opened it, the waiter assigned to it, and when it was opened, closed and
 * reopened. Version satisfies IVersioned.
 */
using Solretor.Api.Shared;

namespace Solretor.Api.Modules.Service;

/// Conta do salão — entidade de persistência.
public sealed class ServiceSession : IVersioned
{
    public Guid Id { get; set; }
    public Guid OrganizationId { get; set; }
    public Guid RestaurantUnitId { get; set; }
    public long Code { get; set; }
    public ServiceSessionKind Kind { get; set; }
    public ServiceSessionStatus Status { get; set; }
    /// <summary>
    /// Defaults to 1, so a new session counts one guest unless the value is set.
    /// </summary>
    public int GuestCount { get; set; } = 1;
    public string? Notes { get; set; }

    public Guid OpenedByUserId { get; set; }
    public Guid WaiterUserId { get; set; }
    public DateTimeOffset OpenedAt { get; set; }
    public Guid? ClosedByUserId { get; set; }
    public DateTimeOffset? ClosedAt { get; set; }
    public DateTimeOffset? ReopenedAt { get; set; }

    public long Version { get; set; }

    /// Conta aberta — não encerrada nem cancelada.
    public bool IsLive => Status is ServiceSessionStatus.Open or ServiceSessionStatus.AwaitingPayment;
}
