namespace Solretor.Desktop.Services;

/// <summary>
/// Merges bursts of refresh requests (realtime events from several terminals, F5, a resync) into
/// as few loads as possible while never missing one: a request made while a load runs is served
/// by one more load that starts after it, shared by every request made meanwhile.
/// Called from the UI thread only, like the screens that own it.
/// </summary>
public sealed class RefreshCoalescer
{
    private readonly Func<Task> _load;
    private Task _running = Task.CompletedTask;
    private Task? _queued;

    public RefreshCoalescer(Func<Task> load) => _load = load;

    /// <summary>
    /// The latest load, queued or running; completed when nothing is pending. Tests await it
    /// instead of guessing a delay.
    /// </summary>
    public Task Current => _queued ?? _running;

    /// <summary>Completes when a load that started after this call has finished.</summary>
    public Task RequestAsync()
    {
        if (!_running.IsCompleted)
        {
            // One follow-up is enough for any number of requests made during the running load.
            return _queued ??= FollowUpAsync(_running);
        }

        _running = _load();
        return _running;
    }

    private async Task FollowUpAsync(Task previous)
    {
        try
        {
            await previous;
        }
        catch
        {
            // The earlier load's failure belongs to its own callers; this one loads afresh.
        }

        _queued = null;
        _running = _load();
        await _running;
    }
}
