namespace Solretor.Contracts;

/// <summary>
/// Trailing values may be omitted and then default to a REAL edition, no pending setup and no demo
/// access.
/// </summary>
public sealed record ServerInfoResponse(
    string Product,
    string ServerVersion,
    string ApiVersion,
    string Mode,
    Guid InstallationId,
    string InstallationName,
    DateTimeOffset ServerTime,
    string MinDesktopVersion,
    IReadOnlyList<string> AuthMethods,
    string LicenseState,
    [property: WireValues(typeof(Editions))]
    string Edition = "REAL",
    bool SetupRequired = false,
    DemoAccessResponse? Demo = null);
