/*
 * Hosted service that does nothing at startup and, on host shutdown, calls Stop so a server this
 * process started is shut down.
 */
using Microsoft.Extensions.Hosting;

namespace Solretor.Api.Hosting;

/// <summary>Stops the bundled database with the host.</summary>
public sealed class EmbeddedPostgresLifetime(EmbeddedPostgres postgres) : IHostedService
{
    public Task StartAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    public Task StopAsync(CancellationToken cancellationToken)
    {
        postgres.Stop();
        return Task.CompletedTask;
    }
}
