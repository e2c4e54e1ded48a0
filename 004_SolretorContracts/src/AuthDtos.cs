using System.ComponentModel.DataAnnotations;
using System.Text;

namespace Solretor.Contracts;

public sealed record LoginResponse(
    string Token,
    Guid SessionId,
    DateTimeOffset ExpiresAt,
    Guid UserId,
    string DisplayName)
{
    /// <summary>
    /// Replaces the record's default member printing, so ToString, string interpolation and logging
    /// never show the raw token.
    /// </summary>
    private bool PrintMembers(StringBuilder builder)
    {
        builder.Append("Token = ***");
        builder.Append(", SessionId = ").Append(SessionId.ToString());
        builder.Append(", ExpiresAt = ").Append(ExpiresAt.ToString());
        builder.Append(", UserId = ").Append(UserId.ToString());
        builder.Append(", DisplayName = ").Append(DisplayName);
        return true;
    }
}

/// <summary>One row of the "who holds a live session" roster.</summary>
public sealed record SessionInfo(
    Guid SessionId,
    Guid UserId,
    string DisplayName,
    string ClientKind,
    DateTimeOffset CreatedAt,
    DateTimeOffset ExpiresAt);

public sealed record SetCredentialRequest(
    [property: Required, MaxLength(120)] string Login,
    [property: Required, MinLength(8), MaxLength(200)] string Password)
{
    /// <summary>
    /// Same masking for the password, while Login is still printed. Returning true tells ToString
    /// that members were written.
    /// </summary>
    private bool PrintMembers(StringBuilder builder)
    {
        builder.Append("Login = ").Append(Login);
        builder.Append(", Password = ***");
        return true;
    }
}
