/*
 * Record returning the restaurant, unit and owner login, plus a recovery key that is null unless
 * supplied.
 */
namespace Solretor.Contracts;

public sealed record InitialSetupResponse(
    string RestaurantName,
    string UnitName,
    string OwnerLogin,
    string? RecoveryKey = null);
