/*
 * Describes one print job: its document type, station, target printer, referenced record, payload,
 * status and attempt count.
 */
namespace Solretor.Contracts
 {
     /// <summary>
     /// PrinterId, CompletedAt and LastError are nullable; CompletedAt and LastError default to
     /// null when omitted.
     /// </summary>
     public sealed record PrintJobResponse(
         Guid Id,
         string DocumentType,
         string StationCode,
         Guid? PrinterId,
         string ReferenceType,
         Guid ReferenceId,
         string Payload,
         string Status,
         int Attempts,
         DateTimeOffset CreatedAt,
         DateTimeOffset? CompletedAt = null,
         string? LastError = null);
 }
