namespace Solretor.Contracts;

/// <summary>
/// Stampante fiscale esposta al backoffice.
/// </summary>
public sealed record PrinterResponse(
    Guid Id,
    string Code,
    string Name,
    string StationCode,
    string Kind,
    string Connection,
    bool Active,
    Guid? AgentId = null,
    Guid? CashRegisterId = null);
