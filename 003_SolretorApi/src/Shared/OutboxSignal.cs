namespace Solretor.Api.Shared;

/// <summary>
/// Wakes the outbox relay as soon as a transaction that wrote events commits, instead of waiting
/// for its next poll. Notifications coalesce: many commits during one relay pass cause one more
/// pass, not one per commit.
/// </summary>
public sealed class OutboxSignal
{
    private readonly SemaphoreSlim pending = new(0, 1);

    public void Notify()
    {
        // A semaphore already released holds the wake-up; releasing past its maximum throws,
        // which here only means "already signalled".
        try
        {
            pending.Release();
        }
        catch (SemaphoreFullException)
        {
        }
    }

    /// <summary>
    /// Returns when notified or after <paramref name="timeout"/>, whichever comes first; throws
    /// <see cref="OperationCanceledException"/> when <paramref name="ct"/> is cancelled.
    /// </summary>
    public async Task WaitAsync(TimeSpan timeout, CancellationToken ct)
    {
        await pending.WaitAsync(timeout, ct);
    }
}
