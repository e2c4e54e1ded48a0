using Solretor.ServiceDefaults;

namespace Solretor.Api.Modules.Fiscal;

/// <summary>
/// Issuer meant to sign and transmit NFC-e directly with the unit's own A1 certificate, without an
/// integrator in between.
///
/// This is a DELIBERATELY LIMITED implementation and it refuses to pretend otherwise: nothing is
/// transmitted yet. Issuing and cancelling leave the document pending instead of recording a sale
/// whose document silently failed.
///
/// So <see cref="BlockersAsync"/> says, honestly, what is missing today, and once the prerequisites
/// are all present it still blocks with the reason the engine itself is pending.
/// </summary>
public sealed class DirectNfceIssuer : IFiscalIssuer
{
    /// <summary>The only UF the engine has been assembled and checked against.</summary>
    public static IReadOnlySet<string> SupportedStates { get; } =
        new HashSet<string>(StringComparer.Ordinal) { "MG" };

    public const string NotTransmittingYet =
        "A emissão direta ainda não transmite para a SEFAZ nesta versão. As vendas são registradas e os documentos ficam pendentes até a transmissão existir.";

    private readonly FiscalCertificateVault _vault;
    private readonly TimeProvider _time;

    public DirectNfceIssuer(FiscalCertificateVault vault, TimeProvider time)
    {
        _vault = vault;
        _time = time;
    }

    public async Task<IReadOnlyList<string>> BlockersAsync(FiscalProfile profile, CancellationToken ct)
    {
        var blockers = new List<string>();

        // Comparison is ordinal and case-sensitive, so a lowercase state code is reported as
        // unsupported.
        if (!SupportedStates.Contains(profile.StateCode))
        {
            blockers.Add(
                "A emissão direta ainda não atende a UF " + profile.StateCode +
                ". Use a Focus NFe para esta unidade.");
        }

        // CRT 3 is the normal regime; only the simples regimes (1 and 2) pass this check.
        if (profile.TaxRegime == 3)
        {
            blockers.Add(
                "A emissão direta ainda não atende o regime normal, que exige os campos de IBS/CBS. Use a Focus NFe para esta unidade.");
        }

        if (string.IsNullOrWhiteSpace(profile.CscId) || string.IsNullOrWhiteSpace(profile.CscToken))
        {
            blockers.Add("Informe o CSC (identificador e token) gerado pela SEFAZ no credenciamento da NFC-e.");
        }

        // Looks the certificate up by organization and unit without unprotecting it, so a
        // certificate whose keys can no longer be opened still passes these checks.
        var certificate = await _vault.InfoAsync(profile, ct);
        if (certificate is null)
        {
            blockers.Add("Envie o certificado A1 (.pfx) da empresa para a emissão direta.");
        }
        else
        {
            // Expiry counts from the exact instant: a certificate with NotAfter equal to now is
            // already treated as expired.
            if (certificate.NotAfter <= _time.GetUtcNow())
            {
                blockers.Add($"O certificado A1 venceu em {certificate.NotAfter:dd/MM/yyyy}. Envie o certificado renovado.");
            }

            // Only the 8-digit root is compared, so a certificate issued to the head office is
            // accepted for a branch of the same company.
            if (FiscalCertificate.Root(certificate.SubjectCnpj) != FiscalCertificate.Root(profile.Cnpj))
            {
                blockers.Add(
                    "O certificado guardado é do CNPJ " + certificate.SubjectCnpj +
                    ", que não é o desta unidade. Envie o certificado da empresa.");
            }
        }

        // Added unconditionally, so the list is never empty even when every prerequisite above is
        // met; direct issuance stays blocked while transmission does not exist.
        blockers.Add(NotTransmittingYet);
        return blockers;
    }

    /// <summary>
    /// Always returns Pending with no access key, protocol, QR code or XML, so the sale is recorded
    /// and the document waits rather than appearing authorized.
    /// </summary>
    public Task<IssueOutcome> IssueAsync(FiscalProfile profile, FiscalDocument document, CancellationToken ct) =>
        Task.FromResult(new IssueOutcome(FiscalDocumentStatus.Pending, null, null, null, null, NotTransmittingYet));

    /// <summary>
    /// Cancelling also leaves the document Pending; nothing is sent and no cancellation time is set
    /// here.
    /// </summary>
    public Task<IssueOutcome> CancelAsync(FiscalProfile profile, FiscalDocument document, string reason, CancellationToken ct) =>
        Task.FromResult(new IssueOutcome(FiscalDocumentStatus.Pending, null, null, null, null, NotTransmittingYet));
}
