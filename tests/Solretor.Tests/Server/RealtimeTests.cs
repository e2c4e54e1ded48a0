/*
 * Tests the realtime stream, which is read as server-sent events. Stream opens the route and waits
 * for the first heartbeat. UntilAsync then reads events in arrival order, records each one in Seen
 * and returns the first that matches. Every read is bounded by a 20-second token. Because the
 * class shares one server, tests match on the aggregate id rather than on the first event of a
 * type.
 */
using System.Net.Http.Json;
using System.Net.ServerSentEvents;
using System.Text.Json;
using Solretor.Contracts;

namespace Solretor.Tests.Server;

public class RealtimeTests(ServerFixture server) : IClassFixture<ServerFixture>
{
    [Fact]
    public async Task A22_the_stream_delivers_the_outbox_event_of_a_submitted_order()
    {
        var owner = await server.SignInAsync();
        // The stream is open and past its first heartbeat before the sale, so the awaited event is
        // produced after the read has started.
        await using var stream = await Stream.OpenAsync(owner, "api/v1/realtime/stream");
        var (_, order) = await SaleFlow.OrderAsync(owner, 2_500);

        // Heartbeats and events from other sales are read and skipped until this order's
        // submission arrives.
        var submitted = await stream.UntilAsync(m => m.EventType == "order.submitted" && m.AggregateId == order.Id);
        Assert.Equal("CustomerOrder", submitted.AggregateType);
        // Payload is JSON text, so it is parsed before its number is compared.
        Assert.Equal(order.Number, JsonDocument.Parse(submitted.Payload!).RootElement.GetProperty("number").GetInt64());
    }

    [Fact]
    public async Task The_kitchen_gets_only_order_and_production_events()
    {
        var owner = await server.SignInAsync();
        var kitchen = await SaleFlow.StaffAsync(server, owner, RoleCodes.Kitchen);
        await using var stream = await Stream.OpenAsync(kitchen, "api/v1/realtime/stream");
        await SaleFlow.OpenCashAsync(owner);
        var (_, order) = await SaleFlow.OrderAsync(owner, 1_500);

        await stream.UntilAsync(m => m.EventType == "order.submitted" && m.AggregateId == order.Id);
        // Seen holds only what was read up to the submitted event, so the ticket event must arrive
        // no later than that event.
        Assert.Contains(stream.Seen, m => m.EventType == "production_ticket.created");
        // The pattern is anchored at the start and is checked on every event seen, including the
        // opening heartbeat.
        Assert.All(stream.Seen, m => Assert.Matches("^(heartbeat|order\\.|production_ticket\\.)", m.EventType));
    }

    /// <summary>An event stream read as the desktop reads it, open once its first heartbeat came.</summary>
    private sealed class Stream(HttpResponseMessage response, IAsyncEnumerator<SseItem<string>> items, CancellationTokenSource timeout) : IAsyncDisposable
    {
        public List<RealtimeMessage> Seen { get; } = [];

        public static async Task<Stream> OpenAsync(HttpClient client, string path)
        {
            var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            // ResponseHeadersRead returns once the headers arrive instead of buffering a body that
            // does not end.
            var response = await client.GetAsync(path, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
            Assert.Equal("text/event-stream", response.Content.Headers.ContentType?.MediaType);
            var body = await response.Content.ReadAsStreamAsync(timeout.Token);
            // One enumerator is kept for the object's life, so each UntilAsync call resumes where
            // the previous one stopped.
            var stream = new Stream(response, SseParser.Create(body).EnumerateAsync(timeout.Token).GetAsyncEnumerator(), timeout);
            await stream.UntilAsync(m => m.EventType == "heartbeat");
            return stream;
        }

        public async Task<RealtimeMessage> UntilAsync(Func<RealtimeMessage, bool> wanted)
        {
            while (await items.MoveNextAsync())
            {
                // Each item's data is JSON read with web defaults.
                Seen.Add(JsonSerializer.Deserialize<RealtimeMessage>(items.Current.Data, JsonSerializerOptions.Web)!);
                if (wanted(Seen[^1])) return Seen[^1];
            }

            // This is reached only if the server ends the stream before a match. A timeout
            // surfaces as cancellation instead.
            throw new InvalidOperationException("O fluxo terminou antes do evento esperado.");
        }

        public async ValueTask DisposeAsync()
        {
            // Cancelling first ends any pending read before the response and its connection are
            // released.
            await timeout.CancelAsync();
            response.Dispose();
        }
    }
}
