/*
 * Records one NFC-e for a bill: its numbering, status, environment, the serialized sale snapshot,
 * and nullable access key, protocol, QR code, XML and timestamps for authorization and
 * cancellation results, plus an attempt counter and the last error.
 */
using Solretor.Api.Shared;

namespace Solretor.Api.Modules.Fiscal;

/// <summary>
/// One fiscal document (NFC-e) for a bill.
/// </summary>
public sealed class FiscalDocument : IVersioned
{
    public Guid Id { get; set; }
    public Guid OrganizationId { get; set; }
    public Guid RestaurantUnitId { get; set; }
    public Guid BillId { get; set; }
    /// <summary>65 for NFC-e.</summary>
    public string Model { get; set; } = "65";
    public int Series { get; set; }
    public long Number { get; set; }
    /// <summary>
    /// The direct issuer returns Pending for both issue and cancel, so under that issuer a document
    /// stays in this state.
    /// </summary>
    public FiscalDocumentStatus Status { get; set; }
    /// <summary>
    /// Defaults to the same "HOMOLOGATION" value as FiscalProfile.Environment.
    /// </summary>
    public string Environment { get; set; } = "HOMOLOGATION";
    /// <summary>Serialized sale snapshot.</summary>
    public string Payload { get; set; } = "{}";
    public string? AccessKey { get; set; }
    public string? Protocol { get; set; }
    public string? QrCode { get; set; }
    public string? Xml { get; set; }
    public DateTimeOffset? AuthorizedAt { get; set; }
    public DateTimeOffset? CancelledAt { get; set; }
    public string? CancelReason { get; set; }
    public int Attempts { get; set; }
    public string? LastError { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public long Version { get; set; }
}
