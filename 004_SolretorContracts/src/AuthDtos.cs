/*
 * Request and response records for sign-in, setting a credential, the live-session roster and the
 * signed-in user's profile. Records that carry a password or token replace the record's ToString
 * member listing so those values print as *** instead of their text. Request fields carry
 * DataAnnotations limits on presence and length.
 */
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
    /// Record ToString calls PrintMembers to build its text. This version writes Token as *** so a
    /// logged response does not show it. Returning true tells ToString that members were written.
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

/// <summary>
/// MinLength(8) applies only to the password being set here. LoginRequest's Password has only a
/// maximum length.
/// </summary>
public sealed record SetCredentialRequest(
    [property: Required, MaxLength(120)] string Login,
    [property: Required, MinLength(8), MaxLength(200)] string Password)
{
    /// <summary>
    /// Password is masked the same way, while Login still prints in full.
    /// </summary>
    private bool PrintMembers(StringBuilder builder)
    {
        builder.Append("Login = ").Append(Login);
        builder.Append(", Password = ***");
        return true;
    }
}

/// <summary>
/// ClientId identifies the device; ClientKind and ClientLabel are kept on the session for the
/// roster. A unit may be named to sign in to it directly.
/// </summary>
public sealed record LoginRequest(
    [property: Required, MaxLength(120)] string Login,
    [property: Required, MaxLength(200)] string Password,
    Guid? RestaurantUnitId,
    Guid ClientId,
    [property: Required, MaxLength(20)] string ClientKind,
    [property: MaxLength(120)] string? ClientLabel)
{
    /// <summary>
    /// Only Login, a masked Password and ClientKind are printed. RestaurantUnitId, ClientId and
    /// ClientLabel are left out of ToString entirely.
    /// </summary>
    private bool PrintMembers(StringBuilder builder)
    {
        builder.Append("Login = ").Append(Login);
        builder.Append(", Password = ***");
        builder.Append(", ClientKind = ").Append(ClientKind);
        return true;
    }
}

public sealed record UnitSummary(
    Guid Id,
    string Slug,
    string Name,
    string Timezone,
    string Currency,
    int ProductionSlaMinutes,
    bool ShowTableValues,
    string KitchenNotice,
    decimal ServiceFeeRate);

public sealed record MeResponse(
    Guid UserId,
    string Subject,
    string DisplayName,
    Guid OrganizationId,
    string? OrganizationTradeName,
    Guid? RestaurantUnitId,
    IReadOnlyList<UnitSummary> AvailableUnits,
    IReadOnlyList<string> Roles,
    IReadOnlyList<string> Permissions);
