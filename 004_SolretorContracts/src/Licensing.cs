namespace Solretor.Contracts;

/// <summary>Stav licence Mesanina.</summary>
/// <param name="State">Provozní stav licence.</param>
/// <param name="CanStartNewWork">Určuje, zda lze zahájit novou práci.</param>
/// <param name="Message">Lidsky čitelná informace o licenci.</param>
/// <param name="InstallationId">Instalační GUID.</param>
/// <param name="LicenseId">Identifikátor licence.</param>
/// <param name="OrganizationId">Identifikátor licencované organizace.</param>
/// <param name="OrganizationName">Název licencované organizace.</param>
/// <param name="Plan">Licenční plán.</param>
/// <param name="Mode">Režim nasazení.</param>
/// <param name="Modules">Licencované moduly.</param>
/// <param name="MaxUnits">Maximální počet provozních jednotek organizace.</param>
/// <param name="MaxDesktopTerminals">Maximální počet desktop terminálů.</param>
/// <param name="MaxBrowserDevices">Maximální počet browser zařízení.</param>
/// <param name="IssuedAt">Čas vystavení licence.</param>
/// <param name="ExpiresAt">Čas vypršení licence.</param>
/// <param name="GraceEndsAt">Konec grace období.</param>
/// <param name="RefreshAfter">Doporučený čas další online obnovy.</param>
/// <param name="ClockRollbackDetected">Příznak, že byl zjištěn posun systémového času zpět.</param>
/// <param name="HardwareChanged">Příznak, že hardware neodpovídá licenci.</param>
/// <param name="Warnings">Varovné stavy licence.</param>
/// <param name="OnlineRenewal">Příznak online obnovy licence.</param>
/// <param name="LastRenewalAt">Čas poslední online obnovy.</param>
/// <param name="LastRenewalError">Stručný text poslední chyby online obnovy.</param>
public sealed record LicenseStatusResponse(
    string State,
    bool CanStartNewWork,
    string Message,
    Guid InstallationId,
    Guid? LicenseId,
    Guid? OrganizationId,
    string? OrganizationName,
    string? Plan,
    string? Mode,
    IReadOnlyList<string> Modules,
    int? MaxUnits,
    int? MaxDesktopTerminals,
    int? MaxBrowserDevices,
    DateTimeOffset? IssuedAt,
    DateTimeOffset? ExpiresAt,
    DateTimeOffset? GraceEndsAt,
    DateTimeOffset? RefreshAfter,
    bool ClockRollbackDetected,
    bool HardwareChanged,
    IReadOnlyList<string> Warnings,
    bool OnlineRenewal = false,
    DateTimeOffset? LastRenewalAt = null,
    string? LastRenewalError = null);

/// <summary>Požadavek na import souboru licence.</summary>
/// <param name="LicenseFile">Obsah souboru licence, ne cesta k souboru.</param>
public sealed record ImportLicenseRequest(
    [property: System.ComponentModel.DataAnnotations.Required] [property: System.ComponentModel.DataAnnotations.MaxLength(65536)]
    string LicenseFile);

/// <summary>Požadavek na aktivaci online licenčního klíče.</summary>
/// <param name="Code">Licenční klíč.</param>
public sealed record ActivateLicenseRequest(
    [property: System.ComponentModel.DataAnnotations.Required]
    [property: System.ComponentModel.DataAnnotations.MaxLength(40)]
    string Code);
