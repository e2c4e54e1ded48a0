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

/// <summary>
/// The server's local certificate authority, offered for pinning: its fingerprint (hex SHA-256 of
/// the DER bytes) and the short code an operator compares. PairingQr holds the QR code's rows.
/// </summary>
public sealed record TlsInfoResponse(
    bool Enabled,
    int? HttpsPort,
    string? Fingerprint,
    string? ShortCode,
    string? PairingUrl,
    IReadOnlyList<string>? PairingQr);
