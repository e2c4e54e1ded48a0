/*
 * Keeps the shared certificate current by calling RenewIfNeeded whenever the machine reports an
 * address change, and at least every ten minutes otherwise. Address events release a semaphore
 * that the loop waits on with a timeout, so either one wakes it.
 */
using System.Net.NetworkInformation;

namespace Solretor.Api.Hosting;

/// <summary>Renews the server certificate when the machine's addresses change, and checks it regularly.</summary>
public sealed class LocalTlsRenewal : BackgroundService
{
    private readonly LocalTls tls;
    private readonly ILogger<LocalTlsRenewal> log;

    public LocalTlsRenewal(LocalTls tls, ILogger<LocalTlsRenewal> log)
    {
        this.tls = tls;
        this.log = log;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Each event adds a count, so a burst of changes can run several checks in a row; the
        // later ones find nothing to renew.
        var changed = new SemaphoreSlim(0);
        void OnChange(object? _, EventArgs _1) => changed.Release();
        NetworkChange.NetworkAddressChanged += OnChange;
        try
        {
            // Checked on every address change, and every ten minutes regardless.
            while (!stoppingToken.IsCancellationRequested)
            {
                // A timeout and a release both lead to a check; cancellation throws and ends the
                // loop.
                await changed.WaitAsync(TimeSpan.FromMinutes(10), stoppingToken);
                try
                {
                    tls.RenewIfNeeded();
                }
                catch (System.Security.Cryptography.CryptographicException ex)
                {
                    log.LogError(ex, "Server certificate renewal failed; the current one stays");
                }
            }
        }
        catch (OperationCanceledException) { }
        finally
        {
            // NetworkChange's event is static, so the handler stays subscribed until it is removed
            // here.
            NetworkChange.NetworkAddressChanged -= OnChange;
        }
    }
}
