/*
 * Pairing request body with a required code (max 40 characters) and a required name (max 120
 * characters).
 */
using System.ComponentModel.DataAnnotations;

 namespace Solretor.Contracts
 {
     public sealed record PrintAgentPairRequest(
         [property: Required, MaxLength(40)] string Code,
         [property: Required, MaxLength(120)] string Name);
 }
