namespace Solretor.Api.Shared;

/// <summary>How the outbox relay drains <c>outbox_event</c>.</summary>
public sealed class OutboxOptions
{
    /// <summary>
    /// Rows taken per transaction. Must be positive: the relay keeps draining while a batch comes
    /// back full.
    /// </summary>
    public int BatchSize { get; set; } = 100;

    /// <summary>
    /// The longest the relay sleeps without a signal; it bounds the delay of events committed by
    /// another process, which cannot wake this one.
    /// </summary>
    public int PollIntervalMs { get; set; } = 1000;
}
