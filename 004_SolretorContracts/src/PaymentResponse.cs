/*
 * Declares an immutable payment record that carries every money amount as whole cents in long
 * values, with optional card and category details that default to null or false.
 */
namespace Solretor.Contracts;

/// <summary>
/// As a positional record, it compares equal to another only when every field matches by value; a
/// parameter added without a default must go before CategoryId, because defaulted parameters have
/// to come last.
/// </summary>
public sealed record PaymentResponse(
    Guid Id,
    string Method,
    string Status,
    Guid? BillSplitPartId,
    long? ServiceFeeCents,
    Guid? WaiterUserId,
    string? WaiterName,
    long AmountCents,
    long? TenderedCents,
    long ChangeCents,
    long RefundedCents,
    string? Reference,
    DateTimeOffset CreatedAt,
    long RefundableCents,
    Guid? CategoryId = null,
    string? CategoryName = null,
    string? CardBrand = null,
    string? AuthorizationCode = null,
    string? Nsu = null,
    bool Integrated = false,
    Guid? ChargeId = null,
    string? AcquirerCnpj = null,
    string? TerminalId = null);
