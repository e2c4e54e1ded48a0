/*
 * Pairs a pairing code with the time, as a DateTimeOffset, at which it expires.
 */
using System.ComponentModel.DataAnnotations;

 namespace Solretor.Contracts
 {
     public sealed record PrintAgentPairingResponse(string Code, DateTimeOffset ExpiresAt);
 }
