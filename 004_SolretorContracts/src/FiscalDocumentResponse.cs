/*
 * Response record for one fiscal document tied to a bill, with its lifecycle timestamps, a Status
 * tagged against FiscalStatuses, and retry attempts with the last error.
 */
namespace Solretor.Contracts;

public sealed record FiscalDocumentResponse(
    Guid Id,
    Guid BillId,
    string Model,
    int Series,
    long Number,
    string Environment,
    [property: WireValues(typeof(FiscalStatuses))] string Status,
    string AccessKey,
    string? Protocol,
    string? QrCode,
    DateTimeOffset CreatedAt,
    DateTimeOffset? AuthorizedAt,
    DateTimeOffset? CancelledAt,
    string? CancelReason,
    int Attempts,
    string? LastError);
