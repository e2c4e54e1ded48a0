using System.ComponentModel.DataAnnotations;

namespace Solretor.Contracts;

/// <summary>
/// Crea o aggiorna una stampante fiscale.
/// </summary>
public sealed record PrinterRequest(
    [property: Required][property: MaxLength(40)] string Code,
    [property: Required][property: MaxLength(120)] string Name,
    [property: MaxLength(40)] string? StationCode = null,
    [property: MaxLength(30)] string? Kind = null,
    string? Connection = null,
    bool? Active = null,
    Guid? AgentId = null,
    Guid? CashRegisterId = null);
