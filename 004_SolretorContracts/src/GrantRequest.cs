/*
 * Input record for granting a role, where only DisplayName and RoleCode are required and optional
 * fields are checked only when supplied.
 */
using System.ComponentModel.DataAnnotations;

namespace Solretor.Contracts;

/// <summary>
/// Login admits only letters, digits, dot, underscore and hyphen, and Password, if sent, needs 8 to
/// 200 characters.
/// </summary>
public sealed record GrantRequest(
    [property: MaxLength(200)] string? Subject,
    [property: Required][property: MaxLength(200)] string DisplayName,
    [property: Required][property: MaxLength(40)] string RoleCode,
    [property: MaxLength(320)][property: EmailAddress] string? Email = null,
    Guid? RestaurantUnitId = null,
    [property: MaxLength(120)][property: RegularExpression("^[A-Za-z0-9._-]+$")] string? Login = null,
    [property: MinLength(8)][property: MaxLength(200)] string? Password = null);
