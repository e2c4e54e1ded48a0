namespace Solretor.Api.Modules.Identity;

/// <summary>
/// A person known to the installation, independent of where they work: the memberships say in
/// which organization and unit, the staff credential (when there is one) how they sign in.
/// DisplayName, Email and Phone are encrypted at rest, so they cannot be filtered or sorted in SQL.
/// </summary>
public sealed class AppUser
{
    public Guid Id { get; set; }

    /// <summary>
    /// Stable identity of the person: <c>local:login@org-slug</c> for local accounts, or the
    /// identity provider's subject.
    /// </summary>
    public string Subject { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string? Email { get; set; }
    public string? Phone { get; set; }

    /// <summary>An inactive person cannot sign in nor act through a session already issued.</summary>
    public bool Active { get; set; } = true;
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
}
