namespace Solretor.Api.Hosting;

/// <summary>What the supervisor needs to run the server (built by <see cref="SupervisorHost"/>).</summary>
/// <param name="BundledRoot">
/// The install root the supervisor itself came from; the version it carries runs from here when no
/// update has been installed.
/// </param>
/// <param name="BundledVersion">That version's number.</param>
/// <param name="DataDirectory">Handed to every child; the update state lives there too.</param>
/// <param name="ReadyTimeout">How long a start may take before it counts as failed.</param>
/// <param name="StopTimeout">How long a child has to stop after its stdin closes, before it is killed.</param>
/// <param name="ChildArguments">The supervisor's own arguments, passed on to the server.</param>
public sealed record SupervisorSettings(
    string BundledRoot,
    string BundledVersion,
    string DataDirectory,
    TimeSpan ReadyTimeout,
    TimeSpan StopTimeout,
    IReadOnlyList<string> ChildArguments);
