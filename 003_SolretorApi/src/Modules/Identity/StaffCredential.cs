namespace Solretor.Api.Modules.Identity;

/// <summary>
/// The local login of a person (at most one, keyed by the user). The login is unique within the
/// organization regardless of letter case; the password is kept only as the hash made by
/// <c>IPasswordHasher&lt;StaffCredential&gt;</c>.
/// </summary>
public sealed class StaffCredential
{
    public Guid UserId { get; set; }
    public Guid OrganizationId { get; set; }
    public string Login { get; set; } = "";
    public string PasswordHash { get; set; } = "";
    public DateTimeOffset PasswordChangedAt { get; set; }
    public DateTimeOffset? LastLoginAt { get; set; }

    /// <summary>Wrong passwords in a row since the last success or lockout.</summary>
    public int FailedLoginCount { get; set; }

    /// <summary>While in the future, no password is even checked (Security:LockoutMinutes).</summary>
    public DateTimeOffset? LockedUntil { get; set; }
}
