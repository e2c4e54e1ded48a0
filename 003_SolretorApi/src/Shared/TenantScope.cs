namespace Solretor.Api.Shared;

/// <summary>
/// Record equality compares the Roles and Permissions sets by reference, so two scopes with
/// identical contents can still compare unequal.
/// </summary>
public sealed record TenantScope(
    // Autentifitsirovannyy polzovatel'.
    Guid UserId,

    // Subject polzovatelya.
    string Subject,

    // Otobrazhaemoe imya.
    string DisplayName,

    // Organizatsiya, v ramkah kotoroy rabotaet zapros.
    Guid OrganizationId,

    // Restoran-edinitsa vnutri organizatsii (null, esli zapros
    // organizatsionnogo urovnya).
    Guid? RestaurantUnitId,

    // Sessiya ustroystva, esli est'.
    Guid? SessionId,

    // Roli polzovatelya v kontekste organizatsii.
    IReadOnlySet<string> Roles,

    // Razresheniya polzovatelya v kontekste organizatsii.
    IReadOnlySet<string> Permissions);
