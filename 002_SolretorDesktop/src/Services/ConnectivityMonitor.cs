using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;
using Solretor.Contracts;

namespace Solretor.Desktop.Services;

/// <summary>
/// Acompanha se o servidor está alcançável: a cada intervalo, se o stream não está saudável, o caixa
/// faz um ping ele mesmo. O que o <see cref="ApiClient"/> observa nas chamadas em voo também atualiza
/// o estado.
/// </summary>
public sealed class ConnectivityMonitor : IAsyncDisposable
{
    private readonly ApiClient _api;
    private readonly TimeSpan _interval;
    private readonly Func<bool> _isStreamHealthy;
    private CancellationTokenSource? _cts;
    private Task? _loop;

    private ServerReachability _state;

    /// Changed ⇒ leia <see cref="State"/>, <see cref="LastLatency"/> e <see cref="LastPingAt"/>.
    public event EventHandler? Changed;

    public ConnectivityMonitor(ApiClient api, Func<bool>? isStreamHealthy = null, TimeSpan? interval = null)
    {
        _api = api;
        // Without a stream-health probe the stream counts as unhealthy, so every tick sends a
        // ping.
        _interval = interval ?? TimeSpan.FromSeconds(5);
        _isStreamHealthy = isStreamHealthy ?? (() => false);
        // Outcomes of real API calls feed the same state, so a failed ping is not the only way to
        // show the server as offline.
        _api.ReachabilityObserved += (_, reachable) => SetState(reachable
            ? ServerReachability.Reachable
            : ServerReachability.Unreachable);
    }

    public ServerReachability State => _state;
    public TimeSpan? LastLatency { get; private set; }
    public DateTimeOffset? LastPingAt { get; private set; }

    public void Start()
    {
        // Start is idempotent while the loop runs; a finished or faulted loop may be restarted.
        if (_loop is { IsCompleted: false })
        {
            return;
        }

        _cts = new CancellationTokenSource();
        _loop = Task.Run(() => RunAsync(_cts.Token));
    }

    public async Task StopAsync()
    {
        if (_cts is null)
        {
            return;
        }

        await _cts.CancelAsync().ConfigureAwait(false);
        try
        {
            if (_loop is not null)
            {
                // Waiting for the loop ensures no ping is still running once the token source is
                // disposed.
                await _loop.ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) { }

        _cts.Dispose();
        _cts = null;
    }

    public ValueTask DisposeAsync() => new(StopAsync());

    /// <summary>
    /// Mede a latência com um ping avulso e guarda o resultado. Devolve nulo quando não há endereço
    /// configurado, quando o servidor não é alcançado ou quando responde com erro.
    /// </summary>
    public async Task<TimeSpan?> PingNowAsync(CancellationToken ct = default)
    {
        if (_api.BaseAddress is null)
        {
            return null; // sem endereço nenhum não houve o que medir
        }

        try
        {
            var latency = await _api.PingAsync(ct).ConfigureAwait(false);
            // Latency and timestamp change only on success; a failed ping keeps the previous
            // values.
            LastLatency = latency;
            LastPingAt = DateTimeOffset.Now;
            Changed?.Invoke(this, EventArgs.Empty);
            return latency;
        }
        catch (ServerUnreachableException)
        {
            return null;
        }
        catch (ApiException)
        {
            return null;
        }
    }

    /// <summary>
    /// Marca o servidor como alcançável quando outra parte do caixa acabou de falar com ele.
    /// </summary>
    public void ReportAlive() => SetState(ServerReachability.Reachable);

    private async Task RunAsync(CancellationToken ct)
    {
        using var timer = new PeriodicTimer(_interval);
        // The first ping happens one interval after Start, not right away; cancellation ends the
        // wait with OperationCanceledException, which StopAsync swallows.
        while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false))
        {
            if (_isStreamHealthy())
            {
                continue;
            }

            await PingNowAsync(ct).ConfigureAwait(false);
        }
    }

    private void SetState(ServerReachability state)
    {
        // Changed fires only on a real transition, so repeated reports of the same state do not
        // flood the screens.
        if (_state == state)
        {
            return;
        }

        _state = state;
        Changed?.Invoke(this, EventArgs.Empty);
    }
}
