namespace Solretor.Api.Modules.Fiscal;

/// <summary>
/// What an issuer answered for a document: the new status and, when authorized or in contingency,
/// the access key, protocol, QR code and XML. A null field leaves the stored value as it was.
/// </summary>
/// <param name="Message">The issuer's or SEFAZ's message, kept as the document's last error.</param>
public sealed record IssueOutcome(
    FiscalDocumentStatus Status,
    string? Key = null,
    string? Protocol = null,
    string? QrCodeUrl = null,
    string? XmlUrl = null,
    string? Message = null);
