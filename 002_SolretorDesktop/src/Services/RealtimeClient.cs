using System.IO;
using System.Text;
using System.Text.Json;
using Solretor.Contracts;

namespace Solretor.Desktop.Services;

/// <summary>Where the live-update connection stands.</summary>
public enum RealtimeState
{
    /// <summary>Not started, or stopped at sign-out (or refused by the server).</summary>
    Stopped,
    /// <summary>First attempt of this run.</summary>
    Connecting,
    Connected,
    /// <summary>The stream dropped or could not open; the next attempt is waiting.</summary>
    Reconnecting,
}

public sealed class RealtimeConnectedEventArgs(bool isReconnect) : EventArgs
{
    /// <summary>
    /// True when an earlier connection of the same run was lost: events may have been missed, so
    /// the screens read their data again.
    /// </summary>
    public bool IsReconnect { get; } = isReconnect;
}

/// <summary>
/// The server's event feed as the screens see it. Every event is raised on a background thread;
/// handlers go through the UI dispatcher before touching anything bound.
/// </summary>
public interface IRealtimeFeed
{
    RealtimeState State { get; }

    /// <summary>When the last event (heartbeats included) arrived; null before the first.</summary>
    DateTimeOffset? LastEventAt { get; }

    event EventHandler<RealtimeMessage>? MessageReceived;

    event EventHandler<RealtimeConnectedEventArgs>? Connected;

    event EventHandler<RealtimeState>? StateChanged;

    /// <summary>The server refused the session (401): the shell signs out.</summary>
    event EventHandler? Unauthorized;

    void Start();

    Task StopAsync();
}

/// <summary>
/// Reads <c>GET api/v1/realtime/stream</c> (server-sent events, one JSON <see cref="RealtimeMessage"/>
/// per event) and keeps it open: when the stream drops it waits and opens it again, until
/// <see cref="StopAsync"/>. Heartbeats only prove the line is alive; they are not handed on.
/// </summary>
public sealed class RealtimeClient : IRealtimeFeed, IAsyncDisposable
{
    /// <summary>Wait before the first retry; doubles on each failure up to <see cref="MaxDelay"/>.</summary>
    private static readonly TimeSpan MinDelay = TimeSpan.FromSeconds(1);
    private static readonly TimeSpan MaxDelay = TimeSpan.FromSeconds(30);

    /// <summary>
    /// The server sends a heartbeat after 20 s of silence; twice that without a single line means
    /// the connection is dead even if the socket has not noticed.
    /// </summary>
    private static readonly TimeSpan SilenceLimit = TimeSpan.FromSeconds(45);

    private readonly ApiClient _api;
    private readonly Lock _gate = new();
    private CancellationTokenSource? _cts;
    private Task? _loop;
    private RealtimeState _state;
    private long _lastEventTicks = -1;

    public RealtimeClient(ApiClient api) => _api = api;

    public RealtimeState State => _state;

    public DateTimeOffset? LastEventAt
    {
        get
        {
            var ticks = Interlocked.Read(ref _lastEventTicks);
            return ticks < 0 ? null : new DateTimeOffset(ticks, TimeSpan.Zero).ToLocalTime();
        }
    }

    public event EventHandler<RealtimeMessage>? MessageReceived;
    public event EventHandler<RealtimeConnectedEventArgs>? Connected;
    public event EventHandler<RealtimeState>? StateChanged;
    public event EventHandler? Unauthorized;

    /// <summary>Starts the feed; a feed already running is left alone.</summary>
    public void Start()
    {
        lock (_gate)
        {
            if (_cts is { IsCancellationRequested: false })
            {
                return;
            }

            // A stop still finishing is not waited for: its loop sees its own cancelled token and
            // no longer touches the state.
            var cts = new CancellationTokenSource();
            _cts = cts;
            SetState(RealtimeState.Connecting, cts.Token);
            _loop = Task.Run(() => RunAsync(cts.Token));
        }
    }

    public async Task StopAsync()
    {
        CancellationTokenSource? cts;
        Task? loop;
        lock (_gate)
        {
            cts = _cts;
            loop = _loop;
            _cts = null;
            _loop = null;
        }

        if (cts is null)
        {
            return;
        }

        await cts.CancelAsync().ConfigureAwait(false);
        try
        {
            if (loop is not null)
            {
                await loop.ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) { }
        finally
        {
            cts.Dispose();
        }

        lock (_gate)
        {
            // A Start that came in meanwhile owns the state now.
            if (_cts is null)
            {
                ChangeState(RealtimeState.Stopped);
            }
        }
    }

    public ValueTask DisposeAsync() => new(StopAsync());

    private async Task RunAsync(CancellationToken ct)
    {
        var everConnected = false;
        var delay = MinDelay;

        while (!ct.IsCancellationRequested)
        {
            try
            {
                using var response = await _api.OpenRealtimeStreamAsync(ct).ConfigureAwait(false);
                SetState(RealtimeState.Connected, ct);
                Connected?.Invoke(this, new RealtimeConnectedEventArgs(everConnected));
                everConnected = true;
                delay = MinDelay;

                await using var stream = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
                await ReadEventsAsync(stream, ct).ConfigureAwait(false);
                AppLog.Info("Tempo real: o servidor encerrou o stream; reconectando.");
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                return;
            }
            catch (ApiException ex) when (ex.Status == 401)
            {
                // The session is gone: retrying would only be refused again. The shell signs out.
                AppLog.Warn("Tempo real recusado: sessão expirada.");
                SetState(RealtimeState.Stopped, ct);
                Unauthorized?.Invoke(this, EventArgs.Empty);
                return;
            }
            catch (ApiException ex) when (ex.Status == 403)
            {
                // This operator may not follow the floor nor the kitchen: no live updates, the
                // screens still refresh on their own.
                AppLog.Warn("Tempo real indisponível para este usuário: " + ex.Body.Message);
                SetState(RealtimeState.Stopped, ct);
                return;
            }
            catch (Exception ex) when (ex is ApiException or ServerUnreachableException or IOException
                                           or HttpRequestException or OperationCanceledException
                                           or InvalidOperationException)
            {
                // Network down, server restarting, a read that went silent, or no server set yet:
                // all of them mean "try again shortly".
                AppLog.Warn("Tempo real caiu: " + ex.Message);
            }

            SetState(RealtimeState.Reconnecting, ct);
            try
            {
                await Task.Delay(delay, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return;
            }

            delay = TimeSpan.FromTicks(Math.Min(delay.Ticks * 2, MaxDelay.Ticks));
        }
    }

    /// <summary>
    /// Server-sent events: <c>data:</c> lines accumulate until a blank line ends the event; other
    /// fields (<c>event:</c>, <c>id:</c>, <c>retry:</c>) and comments are not used by this server's
    /// feed. Returns when the server closes the stream.
    /// </summary>
    private async Task ReadEventsAsync(Stream stream, CancellationToken ct)
    {
        using var reader = new StreamReader(stream, Encoding.UTF8);
        var data = new StringBuilder();

        while (true)
        {
            string? line;
            using (var silence = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                silence.CancelAfter(SilenceLimit);
                line = await reader.ReadLineAsync(silence.Token).ConfigureAwait(false);
            }

            if (line is null)
            {
                return;
            }

            if (line.Length == 0)
            {
                if (data.Length > 0)
                {
                    Dispatch(data.ToString());
                    data.Clear();
                }

                continue;
            }

            if (line.StartsWith("data:", StringComparison.Ordinal))
            {
                if (data.Length > 0)
                {
                    data.Append('\n');
                }

                // One optional space after the colon belongs to the field syntax, not the value.
                var value = line.AsSpan(5);
                data.Append(value.StartsWith(" ") ? value[1..] : value);
            }
        }
    }

    private void Dispatch(string json)
    {
        Interlocked.Exchange(ref _lastEventTicks, DateTimeOffset.UtcNow.UtcTicks);

        RealtimeMessage? message;
        try
        {
            message = JsonSerializer.Deserialize<RealtimeMessage>(json, ApiJson.Options);
        }
        catch (JsonException ex)
        {
            AppLog.Warn("Evento de tempo real ilegível, ignorado: " + ex.Message);
            return;
        }

        if (message is null || string.IsNullOrEmpty(message.EventType)
            || message.EventType == RealtimeEvents.Heartbeat)
        {
            return;
        }

        try
        {
            MessageReceived?.Invoke(this, message);
        }
        catch (Exception ex)
        {
            // A faulty handler must not take the feed down with it.
            AppLog.Error("Falha ao tratar evento de tempo real " + message.EventType, ex);
        }
    }

    /// <summary>Changes the state only while <paramref name="ct"/>'s run is still the current one.</summary>
    private void SetState(RealtimeState state, CancellationToken ct)
    {
        lock (_gate)
        {
            if (ct.IsCancellationRequested || _cts is null || _cts.Token != ct)
            {
                return;
            }

            ChangeState(state);
        }
    }

    private void ChangeState(RealtimeState state)
    {
        if (_state == state)
        {
            return;
        }

        _state = state;
        StateChanged?.Invoke(this, state);
    }
}
