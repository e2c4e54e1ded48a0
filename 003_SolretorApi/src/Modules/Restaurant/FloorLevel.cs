using Solretor.Api.Shared;
namespace Solretor.Api.Modules.Restaurant;
/// <summary>
/// Andar da planta, para lugares que operam vários andares.
/// </summary>
public sealed class FloorLevel : IVersioned
{
    /// <summary>
    /// Name used for the floor level when a unit has only one level.
    /// </summary>
    public const string DefaultName = "Térreo";
    public Guid Id { get; set; }
    public Guid OrganizationId { get; set; }
    public Guid RestaurantUnitId { get; set; }
    public string Name { get; set; } = "";
    public int DisplayOrder { get; set; }
    public bool Active { get; set; } = true;
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
    public long Version { get; set; }
}
public sealed class Area : IVersioned
{
    public Guid Id { get; set; }
    public Guid OrganizationId { get; set; }
    public Guid RestaurantUnitId { get; set; }
    public string Name { get; set; } = "";
    /// <summary>
    /// Andar em que a área cai. Nulo quando a área ainda não está associada a um andar.
    /// </summary>
    public Guid? FloorLevelId { get; set; }
    public int DisplayOrder { get; set; }
    public bool Active { get; set; } = true;
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
    public long Version { get; set; }
}
public sealed class RestaurantTable : IVersioned
{
    public Guid Id { get; set; }
    public Guid OrganizationId { get; set; }
    public Guid RestaurantUnitId { get; set; }
    public Guid AreaId { get; set; }
    public string Code { get; set; } = "";
    public string Label { get; set; } = "";
    /// <summary>
    /// New tables start with 4 seats unless a value is given.
    /// </summary>
    public int Seats { get; set; } = 4;
    public int DisplayOrder { get; set; }
    public bool Active { get; set; } = true;
    /// <summary>
    /// Position and size are null until the table is placed on the plan. They are set
    /// independently.
    /// </summary>
    public int? PosX { get; set; }
    public int? PosY { get; set; }
    public int? Width { get; set; }
    public int? Height { get; set; }
    public string? Shape { get; set; }
    /// <summary>
    /// Rotation defaults to 0, so an unrotated table needs no value.
    /// </summary>
    public int Rotation { get; set; }
    /// <summary>
    /// Setor é uma etiqueta de organização da mesa.
    /// </summary>
    public string? Section { get; set; }
    /// <summary>
    /// CleaningSince and CleaningSessionId are set and cleared together through MarkCleaning and
    /// ClearCleaning.
    /// </summary>
    public DateTimeOffset? CleaningSince { get; set; }
    public Guid? CleaningSessionId { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
    public long Version { get; set; }
    /// <summary>Chamado ao marcar a mesa para limpeza — guarda o início e a sessão.</summary>
    public void MarkCleaning(DateTimeOffset since, Guid sessionId)
    {
        CleaningSince = since;
        CleaningSessionId = sessionId;
    }
    /// <summary>Chamado quando a mesa sai do estado de limpeza.</summary>
    public void ClearCleaning()
    {
        CleaningSince = null;
        CleaningSessionId = null;
    }
}
public sealed class ProductionStation : IVersioned
{
    public Guid Id { get; set; }
    public Guid OrganizationId { get; set; }
    public Guid RestaurantUnitId { get; set; }
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public int DisplayOrder { get; set; }
    public bool Active { get; set; } = true;
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
    public long Version { get; set; }
}
/// <summary>Planta do salão: o rascunho e o que já foi publicado.</summary>
public sealed class FloorPlan : IVersioned
{
    public Guid Id { get; set; }
    public Guid OrganizationId { get; set; }
    public Guid RestaurantUnitId { get; set; }
    /// <summary>Rascunho da planta.</summary>
    public string? Draft { get; set; }
    /// <summary>
    /// Set alongside Draft. PublishedAt stays independent, so a draft can be newer than the
    /// published plan.
    /// </summary>
    public DateTimeOffset? DraftSavedAt { get; set; }
    public Guid? DraftSavedByUserId { get; set; }
    public DateTimeOffset? PublishedAt { get; set; }
    public Guid? PublishedByUserId { get; set; }
    public long Version { get; set; }
    /// <summary>Camada de estruturas físicas publicada, como array JSON.</summary>
    public string Structures { get; set; } = "[]";
}
