using System.ComponentModel.DataAnnotations;

namespace Solretor.Contracts;

/// <summary>Fiscal issuer/environment configuration for a unit.
/// Cnpj, StateRegistration, CscId and every *Base64 in requests carry the
/// CPF/certificate exemption for personal data: this is the restaurant's
/// business issuer profile, not customer PII (docs/decisions.md, ADR 0009).</summary>
public sealed record FiscalProfileResponse(
    Guid RestaurantUnitId,
    string Cnpj,
    string StateRegistration,
    string CityRegistration,
    string LegalName,
    string TradeName,
    string Street,
    string StreetNumber,
    string? Complement,
    string District,
    string CityCode,
    string CityName,
    string StateCode,
    string PostalCode,
    int TaxRegime,
    string Environment,          // "Production" | "ProductionRestricted" | "Homologation"
    int Series,
    long NextNumber,
    string? CscId,
    bool HasCscToken,            // token itself is never returned (secrets policy, ADR 0007)
    bool Enabled,
    // Default NFC-e emission profile applied when a bill is finalized:
    // when the restaurant does not emit on demand, a closed bill carries
    // everything the DANFE needs.
    string? DefaultNcm,
    string? DefaultCfop,
    int DefaultOrigin,           // ICMS origin 0..8
    string? DefaultTaxCode,      // 102 = Simples: no ICMS calculated/credited
    string? DefaultCommercialUnit,
    // Advisory readiness validation (empty when emission can proceed):
    // missing certificate, no next-number/CSC, DANFE identity spelling
    // the remote PDF generator requires, etc. Surfaced on both the GET
    // and PUT responses so the app can show blockers after a save.
    IReadOnlyList<string> Blockers,
    // Issuer that emits NFC-e for this unit: "" = none, "Internal" = the
    // in-house Solretor issuer (local cert + SEFAZ + DANFE), "Remote" =
    // the configured external operator (e.g. Focus NFe).
    [property: WireValues(typeof(FiscalIssuers))] string Issuer,
    // Issuers this tenant is licensed/allowed to use (the app shows only these in Settings).
    IReadOnlyList<string> AvailableIssuers);

/// <summary>
/// Uploads the unit's signing certificate as base64 PFX text along with its password. The
/// 90000-character cap on PfxBase64 allows roughly 67,500 bytes of decoded certificate (90000 / 4 ×
/// 3). PfxBase64 must be present and non-blank. Password must be present, but AllowEmptyStrings
/// lets an empty string through, so a certificate without a password is sent as "" rather than
/// null.
/// </summary>
public sealed record UploadFiscalCertificateRequest(
    [Required][MaxLength(90000)] string PfxBase64,
    [Required(AllowEmptyStrings = true)][MaxLength(128)] string Password);
