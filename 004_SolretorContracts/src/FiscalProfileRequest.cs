/*
 * Holds a fiscal profile as an immutable request record whose constructor parameters become
 * properties with DataAnnotations rules; the property: target puts each attribute on the generated
 * property, where a validator that reads properties finds it. Code fields must be plain digits of
 * a fixed length, so a CNPJ written 12.345.678/0001-90 fails the 14-digit pattern.
 */
using System.ComponentModel.DataAnnotations;

namespace Solretor.Contracts;

/// <summary>
/// The trailing parameters default to null, so callers may omit them. Null passes the
/// RegularExpression and MaxLength checks, which only constrain supplied values, while Required
/// rejects null or empty strings. Enabled has no rule, and a TaxRegime of 0 fails Range(1, 3).
/// </summary>
public sealed record FiscalProfileRequest(
    [property: Required, RegularExpression("^[0-9]{14}$", ErrorMessage = "CNPJ deve ter 14 dígitos.")] string Cnpj,
    [property: Required, MaxLength(20)] string StateRegistration,
    [property: MaxLength(20)] string? CityRegistration,
    [property: Required, MaxLength(200)] string LegalName,
    [property: MaxLength(200)] string? TradeName,
    [property: Required, MaxLength(200)] string Street,
    [property: Required, MaxLength(20)] string StreetNumber,
    [property: MaxLength(100)] string? Complement,
    [property: Required, MaxLength(120)] string District,
    [property: Required, RegularExpression("^[0-9]{7}$", ErrorMessage = "Código IBGE do município deve ter 7 dígitos.")] string CityCode,
    [property: Required, MaxLength(120)] string CityName,
    [property: Required, RegularExpression("^[A-Z]{2}$", ErrorMessage = "UF deve ter 2 letras maiúsculas.")] string StateCode,
    [property: Required, RegularExpression("^[0-9]{8}$", ErrorMessage = "CEP deve ter 8 dígitos.")] string PostalCode,
    [property: Range(1, 3)] int TaxRegime,
    [property: Required, MaxLength(20)] string Environment,
    [property: Range(1, 999)] int Series,
    [property: MaxLength(6)] string? CscId,
    [property: MaxLength(80)] string? CscToken,
    bool Enabled,
    [property: RegularExpression("^[0-9]{8}$")] string? DefaultNcm = null,
    [property: RegularExpression("^[0-9]{4}$")] string? DefaultCfop = null,
    [property: Range(0, 8)] int? DefaultOrigin = null,
    [property: MaxLength(4)] string? DefaultTaxCode = null,
    [property: MaxLength(6)] string? DefaultCommercialUnit = null,
    [property: WireValues(typeof(FiscalIssuers))] string? Issuer = null);
