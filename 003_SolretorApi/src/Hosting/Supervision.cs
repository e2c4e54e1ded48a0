namespace Solretor.Api.Hosting;

/// <summary>
/// The handshake between the supervisor and the server it runs (Fase 15). When the supervisor launches the
/// server it sets <see cref="Variable"/>; the server then announces <see cref="ReadyMarker"/> on standard output
/// once it answers on disk and on the network, and exits with <see cref="RestartExitCode"/> when an update has
/// staged a version to start.
/// </summary>
/// <remarks>
/// A machine running the server from the console, with no supervisor above it, keeps the old exit codes and does
/// not print the marker — the change is opt-in through the variable.
/// </remarks>
public static class Supervision
{
    /// <summary>Set to <c>1</c> by the supervisor on the child's environment.</summary>
    public const string Variable = "SOLRETOR_SUPERVISED";

    /// <summary>
    /// What the server exits with when it wants to be started again on the version an update has staged —
    /// EX_TEMPFAIL from sysexits.h, chosen so it cannot be confused with the failures a service might map
    /// to something else.
    /// </summary>
    public const int RestartExitCode = 75;

    /// <summary>Printed once, at the end of the startup path, on standard output flushed before anything else.</summary>
    public const string ReadyMarker = "SOLRETOR-READY";

    /// <summary>
    /// Only the exact value "1" counts; an unset variable, "true" or "0" all leave the server
    /// running unsupervised with its old exit codes and no ready marker.
    /// </summary>
    public static bool IsSupervised => Environment.GetEnvironmentVariable(Variable) == "1";

    /// <summary>Set when an endpoint asks the server to be restarted right now instead of at the end of the grace period.</summary>
    public static bool RestartRequested { get; set; }

    /// <summary>The executable of a version's directory, which is what <see cref="Solretor.Api.Modules.Updates.InstalledVersion.Directory"/> points at.</summary>
    public static string Executable(string versionRoot) =>
        Path.Combine(versionRoot, "servidor", OperatingSystem.IsWindows() ? "Solretor.Api.exe" : "Solretor.Api");
}
