/*
 * Records exchanged through the API for a fiscal certificate's details and a product's tax
 * classification; only the request record carries validation attributes.
 */
using System.ComponentModel.DataAnnotations;

namespace Solretor.Contracts;

public sealed record FiscalCertificateResponse(
    string SubjectName,
    string SubjectCnpj,
    string Thumbprint,
    DateTimeOffset NotBefore,
    DateTimeOffset NotAfter,
    int ExpiresInDays,
    DateTimeOffset UploadedAt);

/// <summary>
/// Every field is optional because these attributes accept null; a supplied NCM such as "1234567"
/// fails the 8-digit pattern, and Origin must lie within 0 to 8 inclusive.
/// </summary>
public sealed record ProductTaxRequest(
    [property: RegularExpression("^[0-9]{8}$", ErrorMessage = "NCM deve ter 8 dígitos.")]
    string? Ncm,
    [property: RegularExpression("^[0-9]{7}$", ErrorMessage = "CEST deve ter 7 dígitos.")]
    string? Cest,
    [property: RegularExpression("^[0-9]{4}$", ErrorMessage = "CFOP deve ter 4 dígitos.")]
    string? Cfop,
    [property: Range(0, 8)]
    int? Origin,
    [property: MaxLength(4)]
    string? TaxCode,
    [property: MaxLength(6)]
    string? CommercialUnit);

/// <summary>
/// Each nullable stored value has a non-nullable Effective counterpart.
/// </summary>
public sealed record ProductTaxResponse(
    Guid ProductId,
    string? Ncm,
    string? Cest,
    string? Cfop,
    int? Origin,
    string? TaxCode,
    string? CommercialUnit,
    string EffectiveNcm,
    string EffectiveCfop,
    int EffectiveOrigin,
    string EffectiveTaxCode,
    string EffectiveCommercialUnit);
