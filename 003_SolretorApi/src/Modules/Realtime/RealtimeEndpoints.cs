/*
 * Streams the caller's restaurant-unit messages as server-sent events. The endpoint checks
 * permissions, then StreamAsync subscribes to RealtimeHub, sends one heartbeat and loops on
 * NextAsync. NextAsync yields the next message, a heartbeat after 20 silent seconds, or null to
 * stop. Readers without service.read get only heartbeats and production or order events.
 */
namespace Solretor.Api.Modules.Realtime;

using System.Net.ServerSentEvents;
using System.Runtime.CompilerServices;
using System.Threading.Channels;
using Solretor.Api.Shared;
using Solretor.Contracts;
using Solretor.ServiceDefaults;

public static class RealtimeEndpoints
{
    private static readonly TimeSpan Heartbeat = TimeSpan.FromSeconds(20);
    /// <summary>
    /// Prefixes are matched with StartsWith, so an event type such as order.paid passes, while one
    /// starting with table. is dropped for kitchen-only readers.
    /// </summary>
    private static readonly string[] KitchenEvents = ["production_ticket.", "order."];

    public static void MapRealtime(this RouteGroupBuilder api) =>
        api.MapGet("/realtime/stream", (HttpContext http, TenantContext tenant, RealtimeHub hub, TimeProvider time) =>
            {
                // service.read grants the full stream and production.read alone grants the
                // kitchen-filtered one. With neither, the request fails before any header is
                // written.
                var streamsKitchen = tenant.HasPermission("service.read");
                if (!streamsKitchen && !tenant.HasPermission("production.read"))
                {
                    throw new AccessDeniedException("Permissão necessária: service.read ou production.read");
                }

                // Turns off proxy buffering and caching so each event reaches the client as soon
                // as it is written.
                http.Response.Headers["X-Accel-Buffering"] = "no";
                http.Response.Headers.CacheControl = "no-cache";
                return TypedResults.ServerSentEvents(StreamAsync(tenant.UnitId, streamsKitchen, hub, time, http.RequestAborted));
            })
            .WithTags("Realtime");

    private static async IAsyncEnumerable<SseItem<string>> StreamAsync(
        Guid unitId,
        bool floor,
        RealtimeHub hub,
        TimeProvider time,
        [EnumeratorCancellation] CancellationToken ct)
    {
        using var subscription = hub.Subscribe(unitId);
        // An immediate heartbeat lets the client see the stream open before any event arrives.
        yield return Item(HeartbeatMessage(unitId, time));
        while (!ct.IsCancellationRequested)
        {
            var message = await NextAsync(subscription, unitId, time, ct);
            if (message is null)
            {
                break;
            }

            // O canal é compartilhado por cozinha e por salão: quem não atende o
            // salão recebe apenas os eventos de produção e de pedidos.
            if (!floor && message.EventType != "heartbeat" && !KitchenEvents.Any(message.EventType.StartsWith))
            {
                continue;
            }

            yield return Item(message);
        }
    }

    // Nunca uma leitura pendurada: sem nada dentro da janela do heartbeat, entrega
    // o heartbeat. Sem isso, proxies fecham a conexão ociosa e o cliente pisca em
    // reconexão a cada poucos segundos.
    private static async Task<RealtimeMessage?> NextAsync(
        RealtimeHub.Subscription subscription,
        Guid unitId,
        TimeProvider time,
        CancellationToken ct)
    {
        // The linked source cancels either when the request aborts or when the 20-second timer
        // fires, whichever comes first.
        using var wait = CancellationTokenSource.CreateLinkedTokenSource(ct);
        wait.CancelAfter(Heartbeat);
        try
        {
            return await subscription.Reader.ReadAsync(wait.Token);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Reaching here means the timer, not the request, cancelled the wait, because the
            // filter checks that the outer token is still live. The silence becomes a heartbeat.
            return HeartbeatMessage(unitId, time);
        }
        catch (OperationCanceledException)
        {
            return null;
        }
        catch (ChannelClosedException)
        {
            // A closed channel, as after the subscription's Dispose completes the writer, ends the
            // stream the same way an abort does.
            return null;
        }
    }

    private static RealtimeMessage HeartbeatMessage(Guid unitId, TimeProvider time)
        => new(unitId, "heartbeat", "System", unitId, "{}", null, time.GetUtcNow());

    /// <summary>
    /// ReconnectionInterval is sent as the SSE retry field, so a dropped client waits 3 seconds
    /// before reconnecting.
    /// </summary>
    private static SseItem<string> Item(RealtimeMessage message)
        => new(MesaJson.Serialize(message)) { ReconnectionInterval = TimeSpan.FromSeconds(3) };
}
