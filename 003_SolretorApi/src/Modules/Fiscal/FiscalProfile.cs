using Solretor.Api.Shared;

namespace Solretor.Api.Modules.Fiscal;

/// <summary>
/// The tax identity and issuing configuration of a restaurant unit.
///
/// Deliberately a conservative template of fields and defaults. It is NOT a validated NFC-e
/// emission engine, and nothing here claims that a SEFAZ authorization was obtained.
/// </summary>
public sealed class FiscalProfile : IVersioned
{
    public Guid Id { get; set; }
    public Guid OrganizationId { get; set; }
    public Guid RestaurantUnitId { get; set; }
    public string Cnpj { get; set; } = "";
    public string StateRegistration { get; set; } = "";
    public string? CityRegistration { get; set; }
    /// <summary>Razão social.</summary>
    public string LegalName { get; set; } = "";
    public string? TradeName { get; set; }
    public string Street { get; set; } = "";
    public string StreetNumber { get; set; } = "";
    public string? Complement { get; set; }
    public string District { get; set; } = "";
    /// <summary>Código IBGE do município.</summary>
    public string CityCode { get; set; } = "";
    public string CityName { get; set; } = "";
    /// <summary>Unidade federativa, exatamente 2 letras.</summary>
    public string StateCode { get; set; } = "";
    public string PostalCode { get; set; } = "";
    /// <summary>CRT — 1 simples, 2 simples com excesso de sublimite, 3 normal.</summary>
    public short TaxRegime { get; set; } = 1;
    /// <summary>
    /// Defaults to homologation so a new profile never targets production by accident.
    /// </summary>
    public string Environment { get; set; } = "HOMOLOGATION";
    public int Series { get; set; } = 1;
    /// <summary>Next document number to be assigned.</summary>
    public long NextNumber { get; set; } = 1;
    /// <summary>
    /// Fallback fiscal codes applied when an item carries none of its own.
    /// </summary>
    public string DefaultNcm { get; set; } = "21069090";
    public string DefaultCfop { get; set; } = "5102";
    /// <summary>CSOSN 102 — simples nacional, without credit. Always confirm with the accountant.</summary>
    public string DefaultTaxCode { get; set; } = "102";
    public string DefaultCommercialUnit { get; set; } = "UN";
    public string? CscId { get; set; }
    public string? CscToken { get; set; }
    /// <summary>
    /// The kill switch. Off by default: nothing is issued until an operator consciously turns it on.
    /// </summary>
    public bool Enabled { get; set; }
    public FiscalIssuerKind Issuer { get; set; } = FiscalIssuerKind.None;
    public short DefaultOrigin { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
    public long Version { get; set; }

    /// <summary>
    /// What must be resolved before a document can be issued. Empty means issuance is allowed.
    /// </summary>
    public IReadOnlyList<string> Blockers()
    {
        var missing = new List<string>();
        if (!Enabled)
        {
            missing.Add("A emissão fiscal está desligada para esta unidade.");
        }

        // Only the length is checked, not the digits or check digits; the empty default fails with
        // the "informe" message.
        if (Cnpj.Length != 14)
        {
            missing.Add("Informe o CNPJ da unidade.");
        }

        if (string.IsNullOrWhiteSpace(StateRegistration))
        {
            missing.Add("Informe a inscrição estadual.");
        }

        return missing;
    }
}
