/*
 * Carries a print acknowledgement: a success flag plus optional error text, validated to at most
 * 2000 characters.
 */
using System.ComponentModel.DataAnnotations;

 namespace Solretor.Contracts
 {
     public sealed record PrintAckRequest(bool Success, [property: MaxLength(2000)] string? Error = null);
 }
