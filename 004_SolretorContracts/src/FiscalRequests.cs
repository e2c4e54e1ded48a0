/*
 * Holds the cancel request, which needs a reason of 15 to 255 characters, and the two accepted
 * fiscal environment names.
 */
using System.ComponentModel.DataAnnotations;

namespace Solretor.Contracts;

public sealed record CancelFiscalDocumentRequest(
    [property: Required, MinLength(15), MaxLength(255)] string Reason);

public static class FiscalEnvironments
{
    public const string Production = "PRODUCTION";
    public const string Homologation = "HOMOLOGATION";

    /// <summary>
    /// The match is exact and case-sensitive, so "production" or null yields false.
    /// </summary>
    public static bool IsValid(string value) => value is Production or Homologation;
}
