namespace Solretor.Api.Modules.Realtime;

using System.Collections.Concurrent;
using System.Threading.Channels;
using Solretor.Contracts;

/// <summary>
/// Barramento em memória do tempo real: cada conexão SSE recebe um canal, e cada
/// mudança de estado é publicada nele. O canal descarta o mais antigo quando o
/// leitor atrasa, de modo que a fila nunca cresce sem limite.
/// </summary>
public sealed class RealtimeHub
{
    /// <summary>
    /// Keyed by unit and then by subscription id, so publishing reaches only the connections of one
    /// restaurant unit.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, ConcurrentDictionary<Guid, Channel<RealtimeMessage>>> units = new();

    public int SubscriberCount => units.Values.Sum(subscribers => subscribers.Count);

    public Subscription Subscribe(Guid unitId)
    {
        // 256 messages per connection; once full, each new message evicts the oldest, so a slow
        // client loses old events rather than blocking publishers.
        var channel = Channel.CreateBounded<RealtimeMessage>(new BoundedChannelOptions(256)
        {
            FullMode = BoundedChannelFullMode.DropOldest,
            SingleReader = true,
        });
        var id = Guid.NewGuid();
        // Units are never removed here; an emptied inner dictionary stays in place and is reused
        // by later subscribers.
        units.GetOrAdd(unitId, _ => new ConcurrentDictionary<Guid, Channel<RealtimeMessage>>())[id] = channel;
        return new Subscription(channel.Reader, () =>
        {
            if (units.TryGetValue(unitId, out var subscribers))
            {
                subscribers.TryRemove(id, out _);
            }

            // Completing the writer ends any pending read with ChannelClosedException, which the
            // stream treats as the end.
            channel.Writer.TryComplete();
        });
    }

    public void Publish(RealtimeMessage message)
    {
        // A unit with no subscriber ever registered is skipped; the message is not kept for later
        // connections.
        if (!units.TryGetValue(message.RestaurantUnitId, out var subscribers))
        {
            return;
        }

        foreach (var channel in subscribers.Values)
        {
            // With DropOldest, TryWrite does not fail for being full; a completed channel just
            // discards the message.
            channel.Writer.TryWrite(message);
        }
    }

    public sealed class Subscription(ChannelReader<RealtimeMessage> reader, Action dispose) : IDisposable
    {
        public ChannelReader<RealtimeMessage> Reader => reader;
        public void Dispose() => dispose();
    }
}
