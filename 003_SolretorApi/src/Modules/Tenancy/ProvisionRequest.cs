namespace Solretor.Api.Modules.Tenancy;

/// <summary>
/// A single-unit provisioning request: the organization (empresa), its one
/// unit (sucursal), and who owns the group.
/// </summary>
public sealed record ProvisionRequest(
    string OrganizationSlug,
    string LegalName,
    string TradeName,
    string UnitSlug,
    string UnitName,
    string OwnerLogin,
    string OwnerDisplayName,
    string OwnerPassword);
