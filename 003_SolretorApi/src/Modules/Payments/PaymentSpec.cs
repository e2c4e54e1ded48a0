/*
 * Describes one payment as an immutable value: its method, amount in cents, optional links and
 * optional card details.
 */
using Solretor.Api.Modules.Security;
using Microsoft.EntityFrameworkCore;

namespace Solretor.Api.Modules.Payments;

/// <summary>
/// Only the first five arguments are required; the rest default to null or false.
/// </summary>
internal sealed record PaymentSpec(
    PaymentMethod Method,
    long AmountCents,
    Guid? CategoryId,
    Guid? BillSplitPartId,
    Guid? CashSessionId,
    long? TenderedCents = null,
    string? Reference = null,
    string? Reason = null,
    string? CardBrand = null,
    string? AuthorizationCode = null,
    string? Nsu = null,
    bool Integrated = false,
    Guid? ChargeId = null,
    string? AcquirerCnpj = null,
    string? TerminalId = null);
