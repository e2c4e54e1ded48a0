namespace Solretor.Api.Hosting;

/// <summary>How waiting on the child process ended.</summary>
public enum ChildOutcome { Ready, Exited, TimedOut, Stopping }
