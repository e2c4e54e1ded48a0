/*
 * Describes a print agent: its id and name, when it was created and last seen, an online flag, and
 * an optional revocation time.
 */
namespace Solretor.Contracts
 {
     public sealed record PrintAgentResponse(
         Guid Id,
         string Name,
         DateTimeOffset CreatedAt,
         DateTimeOffset? LastSeenAt,
         bool Online,
         DateTimeOffset? RevokedAt = null);
 }
