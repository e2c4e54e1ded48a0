/*
 * Declares value-compared records for a payment provider's result and for a payment terminal.
 */
namespace Solretor.Api.Modules.Payments;

/// <summary>
/// Only State must be given; every other field defaults to null when omitted.
/// </summary>
public sealed record ProviderOutcome(
    ProviderState State,
    string? ProviderReference = null,
    PaymentMethod? Method = null,
    string? CardBrand = null,
    string? AuthorizationCode = null,
    string? Nsu = null,
    string? Detail = null,
    string? QrPayload = null,
    string? AcquirerCnpj = null,
    string? TerminalId = null);

public sealed record TerminalDevice(string Serial, string Name);
