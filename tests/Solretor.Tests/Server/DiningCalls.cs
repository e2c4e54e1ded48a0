using System.Net;
using System.Net.Http.Json;
using Solretor.Contracts;

namespace Solretor.Tests.Server;

/// <summary>
/// The calls every server test makes through the routes (under api/v1, JSON in and out), and small
/// helpers for people, units, floor and service sessions.
/// </summary>
internal static class DiningCalls
{
    /// <summary>A fresh Idempotency-Key.</summary>
    public static string Key() => Guid.NewGuid().ToString();

    /// <summary>A request under api/v1 with the body as JSON (none when null) and the Idempotency-Key when given.</summary>
    public static Task<HttpResponseMessage> SendRawAsync(this HttpClient client, HttpMethod method, string path,
        object? body = null, string? idempotencyKey = null)
    {
        var request = new HttpRequestMessage(method, "api/v1/" + path) { Content = body is null ? null : JsonContent.Create(body, body.GetType()) };
        if (idempotencyKey is not null) request.Headers.Add("Idempotency-Key", idempotencyKey);
        return client.SendAsync(request);
    }

    /// <summary>A request under api/v1 and the reply's body, after checking it succeeded.</summary>
    public static Task<T> Call<T>(this HttpClient client, HttpMethod method, string path, object? body = null, string? idempotencyKey = null)
        => client.SendRawAsync(method, path, body, idempotencyKey).Ok<T>();

    /// <summary>POST under api/v1 and the reply's body, after checking it succeeded.</summary>
    public static Task<T> PostFor<T>(this HttpClient client, string path, object? body = null, string? idempotencyKey = null)
        => client.Call<T>(HttpMethod.Post, path, body, idempotencyKey);

    /// <summary>PUT under api/v1 and the reply's body, after checking it succeeded.</summary>
    public static Task<T> PutFor<T>(this HttpClient client, string path, object body) => client.Call<T>(HttpMethod.Put, path, body);

    /// <summary>The call succeeded; its body read as <typeparamref name="T"/>.</summary>
    public static async Task<T> Ok<T>(this Task<HttpResponseMessage> call)
    {
        var response = await call;
        Assert.True(response.IsSuccessStatusCode,
            $"{response.RequestMessage?.Method} {response.RequestMessage?.RequestUri} -> {(int)response.StatusCode}: {await response.Content.ReadAsStringAsync()}");
        return (await response.Content.ReadFromJsonAsync<T>())!;
    }

    /// <summary>The call was refused with the status given; its error body.</summary>
    public static async Task<ApiErrorBody> RefusedWith(this Task<HttpResponseMessage> call, HttpStatusCode status)
    {
        var response = await call;
        Assert.True(response.StatusCode == status, $"expected {(int)status}, got {(int)response.StatusCode}: {await response.Content.ReadAsStringAsync()}");
        return (await response.Content.ReadFromJsonAsync<ApiErrorBody>())!;
    }

    public static Task<AreaResponse> AreaAsync(this HttpClient c, string name, Guid? floorId = null)
        => c.PostFor<AreaResponse>("areas", new AreaRequest(name, FloorLevelId: floorId));

    public static Task<TableResponse> TableAsync(this HttpClient c, Guid areaId, string code, int seats = 4)
        => c.PostFor<TableResponse>("tables", new TableRequest(areaId, code, "Mesa " + code, seats));

    public static Task<SessionResponse> OpenAtAsync(this HttpClient c, params Guid[] tables)
        => c.PostFor<SessionResponse>("service-sessions", new OpenSessionRequest(SessionKinds.DineIn, tables, 2, null, null));
}
