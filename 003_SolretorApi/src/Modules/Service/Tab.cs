using Solretor.Api.Shared;

namespace Solretor.Api.Modules.Service;

/// Cartão numerado da mesa — entidade de persistência.
public sealed class Tab : IVersioned
{
    public Guid Id { get; set; }
    public Guid OrganizationId { get; set; }
    public Guid ServiceSessionId { get; set; }
    public TabKind Kind { get; set; }
    public TabStatus Status { get; set; }

    /// Número do cartão impresso; opcional.
    public int? CardNumber { get; set; }

    /// Rótulo da comanda.
    public string Label { get; set; } = "";

    /// Dados do hóspede na comanda.
    public string? CustomerName { get; set; }
    public string? CustomerPhone { get; set; }
    /// <summary>
    /// Holds the digits-only CPF produced by GuestContact.Normalize; use MaskDocument for display.
    /// </summary>
    public string? CustomerDocument { get; set; }
    /// <summary>
    /// Nullable here, unlike the required unit on ServiceSession.
    /// </summary>
    public Guid? RestaurantUnitId { get; set; }

    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset? ClosedAt { get; set; }

    public long Version { get; set; }
}
