namespace Solretor.Printing;

/// <summary>
/// Where a dispatcher takes its jobs from and reports their outcome: the server's own queue or,
/// for a print agent, the server over HTTP.
/// </summary>
public interface IPrintJobSource
{
    /// <summary>Claims the next job for this machine; null when nothing is waiting.</summary>
    Task<DispatchJob?> NextAsync(CancellationToken ct);

    /// <summary>Reports a claimed job as printed or failed, with the failure text.</summary>
    Task AcknowledgeAsync(Guid jobId, bool success, string? error, CancellationToken ct);
}
