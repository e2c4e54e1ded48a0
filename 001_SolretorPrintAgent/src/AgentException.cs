namespace Solretor.PrintAgent;

/// A failure the agent must report cleanly (exit with an operationally readable message) instead of
/// an unhandled exception.
public sealed class AgentException : Exception
{
    /// <summary>
    /// The message reaches the operator as-is, after "erro: ".
    /// </summary>
    public AgentException(string message)
        : base(message)
    {
    }
}
