/*
 * Returned after pairing: the agent's id and name, a token and a unit name.
 */
using System.ComponentModel.DataAnnotations;

 namespace Solretor.Contracts
 {
     public sealed record PrintAgentPairedResponse(
         Guid AgentId,
         string Name,
         string Token,
         string UnitName);
 }
