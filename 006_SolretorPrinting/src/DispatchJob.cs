namespace Solretor.Printing;

/// <summary>
/// A claimed print job: the document (wire type and JSON payload) and the printer it goes to
/// (display name, kind and connection JSON).
/// </summary>
public sealed record DispatchJob(
    Guid Id,
    string DocumentType,
    string Payload,
    string PrinterName,
    string PrinterKind,
    string Connection);
