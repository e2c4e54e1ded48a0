/*
 * Immutable record pairing an organization slug and password with its list of operators.
 */
namespace Solretor.Contracts;

public sealed record DemoAccessResponse(
    string OrganizationSlug,
    string Password,
    IReadOnlyList<DemoOperatorResponse> Operators);
