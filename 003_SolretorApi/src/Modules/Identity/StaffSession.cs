namespace Solretor.Api.Modules.Identity;

/// <summary>
/// A signed-in device of a person. The bearer token itself is never stored: only its hash
/// (<see cref="MesaAuthentication.HashToken"/>). A session ends at ExpiresAt (slid forward on use,
/// never past the absolute lifetime) or when revoked.
/// </summary>
public sealed class StaffSession
{
    public Guid Id { get; set; }
    public Guid UserId { get; set; }
    public Guid OrganizationId { get; set; }

    /// <summary>The device (client id) the session was opened on; null when the client sent none.</summary>
    public Guid? TerminalId { get; set; }
    public string TokenHash { get; set; } = "";

    /// <summary>What kind of client opened it (DESKTOP, ...), for the roster.</summary>
    public string ClientKind { get; set; } = "";
    public string? ClientLabel { get; set; }
    public string? RemoteAddress { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset ExpiresAt { get; set; }
    public DateTimeOffset? RevokedAt { get; set; }
    public string? RevokedReason { get; set; }
}
