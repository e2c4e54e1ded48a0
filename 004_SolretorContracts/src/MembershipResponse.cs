/*
 * Record describing one membership: user identity, role code, optional restaurant unit, active
 * flag and login.
 */
namespace Solretor.Contracts;

public sealed record MembershipResponse(
    Guid MembershipId,
    Guid UserId,
    string Subject,
    string DisplayName,
    string? Email,
    string RoleCode,
    Guid? RestaurantUnitId,
    bool Active,
    string? Login);
