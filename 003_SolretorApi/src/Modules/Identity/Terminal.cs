namespace Solretor.Api.Modules.Identity;

/// <summary>
/// A device that has signed in to this server, keyed by the client id it sends (X-Client-Id /
/// LoginRequest.ClientId). Created or refreshed on each login; a revoked terminal no longer signs in
/// and is treated as unknown by the welcome screen.
/// </summary>
public sealed class Terminal
{
    public Guid Id { get; set; }

    /// <summary>The organization the device last signed in to.</summary>
    public Guid OrganizationId { get; set; }
    public string ClientKind { get; set; } = "";
    public string? Label { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset LastSeenAt { get; set; }
    public DateTimeOffset? RevokedAt { get; set; }
}
