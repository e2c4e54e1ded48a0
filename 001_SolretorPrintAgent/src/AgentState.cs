namespace Solretor.PrintAgent;

/// Everything the agent keeps about the server it paired with: where it is, which agent
/// it is, and the single secret we keep. The agent has no session, cookie or operator — it
/// polls. The token and the pinned authority are persisted by <see cref="AgentStore"/>;
/// everything else is for operators to read when something goes wrong.
public sealed record AgentState(
    string ServerUrl,
    Guid AgentId,
    string Name,
    string UnitName,
    string Token,
    string? PinnedAuthority);
