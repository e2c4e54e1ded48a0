using Solretor.Api.Hosting;
using Solretor.Api.Infrastructure;
using Solretor.Api.Shared;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;

namespace Solretor.Api.Modules.Payments;

/// <summary>
///     Polls the providers of charges that are still <c>Pending</c> (all but PIX QR charges), so a charge becomes
///     terminal without anyone watching it. Runs every <c>Payments.PollSeconds</c> seconds until the host stops; a
///     failed sweep is logged and retried on the next tick.
/// </summary>
public sealed class ChargeMonitor(
    IServiceScopeFactory scopes,
    IOptions<SolretorOptions> options,
    ILogger<ChargeMonitor> log) : BackgroundService
{
    /// <summary>
    ///     A pending charge still to be visited, with the tenant it is polled under.
    /// </summary>
    private sealed record Waiting(Guid Id, Guid OrganizationId, Guid UnitId, Guid UserId);

    /// <summary>
    ///     Maximum number of pending charges visited per sweep, oldest first.
    /// </summary>
    private const int Batch = 50;

    /// <summary>
    /// This empty set is shared and passed for both set arguments of each system TenantScope.
    /// </summary>
    private static readonly IReadOnlySet<string> Nothing = new HashSet<string>();

    /// <summary>
    ///     Number of pending charges to skip on the next sweep, so later sweeps move on past charges that stay pending.
    /// </summary>
    private int skip;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // A standalone (no card terminal and no PIX bank) or a dev one (mock only) exits.
        using (IServiceScope probe = scopes.CreateScope())
        {
            // The monitor exits only when there is no terminal provider, no PIX provider and no
            // ready charge provider. If any one of them is present, polling goes on.
            if (probe.ServiceProvider.GetRequiredService<ICardTerminal>().Provider is null &&
                probe.ServiceProvider.GetRequiredService<IPixBank>().Provider is null &&
                !probe.ServiceProvider.GetServices<IChargeProvider>().Any(p => p.IsReady()))
            {
                return;
            }
        }

        using PeriodicTimer timer = new(
            TimeSpan.FromSeconds(Math.Max(1, options.Value.Payments.PollSeconds)));
        while (await timer.WaitForNextTickAsync(stoppingToken))
        {
            try
            {
                // The filter only catches errors while the host is running. Once stopping is
                // requested, the exception propagates and ends ExecuteAsync instead of being
                // logged as a failed sweep.
                await SweepAsync(stoppingToken);
            }
            catch (Exception exception) when (!stoppingToken.IsCancellationRequested)
            {
                log.LogWarning(exception, "Terminal charge sweep failed; retrying on the next tick");
            }
        }
    }

    /// <summary>
    ///     Visits up to <see cref="Batch" /> pending charges of all tenants and polls each one's provider.
    /// </summary>
    /// <returns>The number of charges visited.</returns>
    public async Task<int> SweepAsync(CancellationToken ct)
    {
        // Step 1: select which ones are waiting, in a short-lived scope.
        List<Waiting> waiting;
        using (IServiceScope discovery = scopes.CreateScope())
        {
            MesaDbContext db = discovery.ServiceProvider.GetRequiredService<MesaDbContext>();
            // Ordering by creation time with Skip and Take walks the pending charges oldest first,
            // one batch per sweep, and starts again from the oldest after a short batch.
            waiting = await db.PaymentCharges.AsNoTracking()
                .Where(c => c.Status == ChargeStatus.Pending && c.Provider != ChargeProvider.PixQr)
                .OrderBy(c => c.CreatedAt)
                .Skip(skip)
                .Take(Batch)
                .Select(c => new Waiting(c.Id, c.OrganizationId, c.RestaurantUnitId, c.CreatedByUserId))
                .ToListAsync(ct);
            skip = waiting.Count < Batch ? 0 : skip + Batch;
        }

        // Step 2: poll each one in its own scope, under the charge's tenant.
        foreach (Waiting one in waiting)
        {
            using IServiceScope scope = scopes.CreateScope();
            // Each charge gets a fresh scope and tenant, so the poll runs under that charge's
            // organization, unit and creating user. No tenant state is carried from one charge to
            // the next.
            scope.ServiceProvider.GetRequiredService<TenantContext>().Use(new TenantScope(
                one.UserId, "system:charge-monitor", "Maquininha",
                one.OrganizationId, one.UnitId, null, Nothing, Nothing));
            try
            {
                // A failure on one charge is logged and the loop moves on, so one bad charge
                // cannot hold up the rest of the batch. Cancellation is not caught and ends the
                // sweep.
                await scope.ServiceProvider.GetRequiredService<PaymentChargeService>().PollAsync(one.Id, ct);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                log.LogWarning(exception, "Could not poll charge {Charge}", one.Id);
            }
        }
        return waiting.Count;
    }
}
