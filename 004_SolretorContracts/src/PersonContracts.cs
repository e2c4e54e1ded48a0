/*
 * Request and response records for creating a person, updating their details and changing their
 * role and access. Validation comes from DataAnnotations attributes applied to the generated
 * properties.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace Solretor.Contracts;

/// <summary>
/// Login must be one or more letters, digits, dots, underscores or hyphens. Phone may be empty
/// because its pattern allows zero characters. Access is FIXED when omitted.
/// </summary>
public sealed record PersonRequest(
    [property: Required] [property: MaxLength(200)] string DisplayName,
    [property: Required] [property: MaxLength(120)] [property: RegularExpression("^[A-Za-z0-9._-]+$")] string Login,
    [property: Required] [property: MinLength(8)] [property: MaxLength(200)] string Password,
    [property: Required] [property: MaxLength(40)] string RoleCode,
    [property: MaxLength(30)] [property: RegularExpression("^[0-9 ()+.-]*$")] string? Phone = null,
    [property: Required] string Access = "FIXED");

public sealed record PersonUpdateRequest(
    [property: Required] [property: MaxLength(200)] string DisplayName,
    [property: MaxLength(30)] [property: RegularExpression("^[0-9 ()+.-]*$")] string? Phone = null);

/// <summary>
/// Unlike PersonRequest, Access has no default here, so callers must always supply it.
/// </summary>
public sealed record AccessRequest(
    [property: Required] [property: MaxLength(40)] string RoleCode,
    [property: Required] string Access);

public sealed record PersonResponse(
    Guid UserId,
    string DisplayName,
    string Login,
    string? Phone,
    string? RoleCode,
    string Access,
    DateTimeOffset? AccessEndsAt,
    DateTimeOffset? LastLoginAt,
    bool OrganizationWide);
