namespace Solretor.Api.Modules.Identity;

/// <summary>A person who can be put in charge of a table, by id and display name.</summary>
public sealed record StaffMember(Guid UserId, string DisplayName);
