/*
 * Record of the first-setup input; its property-targeted attributes let DataAnnotations validation
 * reject missing, empty, overlong or malformed values.
 */
using System.ComponentModel.DataAnnotations;

namespace Solretor.Contracts;

/// <summary>
/// The login must be 3 to 40 lowercase letters, digits, dots, hyphens or underscores, so
/// "cashier_2" passes and "Cashier" fails; the password needs 8 to 200 characters.
/// </summary>
public sealed record InitialSetupRequest(
    [property: Required(AllowEmptyStrings = false), MaxLength(20)]
    string SetupCode,
    [property: Required(AllowEmptyStrings = false), MaxLength(120)]
    string RestaurantName,
    [property: Required(AllowEmptyStrings = false), MaxLength(120)]
    string UnitName,
    [property: Required(AllowEmptyStrings = false), MaxLength(120)]
    string OwnerName,
    [property: Required(AllowEmptyStrings = false),
     RegularExpression(@"^[a-z0-9._-]{3,40}$",
         ErrorMessage = "Usuário: de 3 a 40 letras minúsculas, números, ponto, hífen ou sublinhado.")]
    string OwnerLogin,
    [property: Required(AllowEmptyStrings = false), MinLength(8), MaxLength(200)]
    string OwnerPassword);
