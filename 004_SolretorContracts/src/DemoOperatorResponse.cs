/*
 * Immutable record holding one operator's login, display name and role code.
 */
namespace Solretor.Contracts;

public sealed record DemoOperatorResponse(
    string Login,
    string DisplayName,
    string RoleCode);
