/*
 * Enums for the choice of fiscal issuer and the fiscal document states, plus the contract an
 * issuer implements to check blockers, issue a document and cancel one.
 */
using Solretor.Api.Modules.Billing;
using Solretor.Api.Modules.Cash;
using Solretor.Api.Modules.Couvert;
using Solretor.Api.Modules.Payments;
using Solretor.Api.Modules.Stock;
using Solretor.Api.Shared;

namespace Solretor.Api.Modules.Fiscal;

/// <summary>
/// None is declared first, so it is the default value of an unset field of this type.
/// </summary>
public enum FiscalIssuerKind { None, Focus, Direct }

public enum FiscalDocumentStatus { Pending, Authorized, Rejected, Cancelled, Contingency }

public interface IFiscalIssuer
{
    Task<IReadOnlyList<string>> BlockersAsync(FiscalProfile profile, CancellationToken ct);

    Task<IssueOutcome> IssueAsync(FiscalProfile profile, FiscalDocument document, CancellationToken ct);

    Task<IssueOutcome> CancelAsync(FiscalProfile profile, FiscalDocument document, string reason, CancellationToken ct);
}
