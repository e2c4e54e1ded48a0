namespace Solretor.Api.Modules.Fiscal;

/// <summary>
/// The issuer of a unit is a choice of its fiscal profile (<see cref="FiscalProfile.Issuer"/>): the
/// router hands each call to the Focus NFe integration or to the direct issuer. With no issuer
/// chosen, nothing is transmitted and the document stays pending.
/// </summary>
public sealed class FiscalIssuerRouter : IFiscalIssuer
{
    public const string NoIssuer =
        "Escolha o emissor da NFC-e desta unidade (Focus NFe ou emissão direta) na configuração fiscal.";

    private readonly FocusNfeIssuer _focus;
    private readonly DirectNfceIssuer _direct;

    public FiscalIssuerRouter(FocusNfeIssuer focus, DirectNfceIssuer direct)
    {
        _focus = focus;
        _direct = direct;
    }

    /// <summary>
    /// The issuers a unit may choose on this server: none, Focus NFe once its token is configured,
    /// and the direct issuer, whose own blockers say what it still lacks.
    /// </summary>
    public IReadOnlyList<FiscalIssuerKind> Available =>
        _focus.IsConfigured
            ? [FiscalIssuerKind.None, FiscalIssuerKind.Focus, FiscalIssuerKind.Direct]
            : [FiscalIssuerKind.None, FiscalIssuerKind.Direct];

    private IFiscalIssuer? For(FiscalProfile profile) => profile.Issuer switch
    {
        FiscalIssuerKind.Focus => _focus,
        FiscalIssuerKind.Direct => _direct,
        _ => null,
    };

    public Task<IReadOnlyList<string>> BlockersAsync(FiscalProfile profile, CancellationToken ct) =>
        For(profile) is { } issuer
            ? issuer.BlockersAsync(profile, ct)
            : Task.FromResult<IReadOnlyList<string>>([NoIssuer]);

    public Task<IssueOutcome> IssueAsync(FiscalProfile profile, FiscalDocument document, CancellationToken ct) =>
        For(profile) is { } issuer
            ? issuer.IssueAsync(profile, document, ct)
            : Task.FromResult(new IssueOutcome(FiscalDocumentStatus.Pending, Message: NoIssuer));

    /// <summary>
    /// A document is cancelled through the issuer the profile names now; without one the document
    /// keeps its status and the cancellation is refused with the reason.
    /// </summary>
    public Task<IssueOutcome> CancelAsync(FiscalProfile profile, FiscalDocument document, string reason, CancellationToken ct) =>
        For(profile) is { } issuer
            ? issuer.CancelAsync(profile, document, reason, ct)
            : Task.FromResult(new IssueOutcome(document.Status, Message: NoIssuer));
}
