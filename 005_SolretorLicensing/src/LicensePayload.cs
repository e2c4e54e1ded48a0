namespace Solretor.Licensing;

/// <summary>
/// What a signed license grants. A null <see cref="LicensedInstallation.Fingerprint"/> leaves the
/// license unbound to the machine's hardware.
/// </summary>
public sealed record LicensePayload(
    int LejVersion,
    Guid LicenseId,
    DateTimeOffset IssuedAt,
    DateTimeOffset NotBefore,
    DateTimeOffset ExpiresAt,
    int GraceDays,
    DateTimeOffset? RefreshAfter,
    LicensedOrganization Organization,
    LicensedInstallation Installation,
    string Mode,
    string Plan,
    IReadOnlyList<string> Modules,
    LicenseLimits Limits);

public sealed record LicensedOrganization(Guid Id, string Name, string? TaxId);

public sealed record LicensedInstallation(Guid Id, string? Fingerprint);

/// <summary>A null limit means no limit.</summary>
public sealed record LicenseLimits(int? Units = null, int? DesktopTerminals = null, int? BrowserDevices = null);

/// <summary>Who a license is issued to.</summary>
public sealed record LicenseHolder(
    Guid OrganizationId,
    string OrganizationName,
    string? TaxId,
    Guid InstallationId,
    string? Fingerprint);
