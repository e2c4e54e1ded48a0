using System.Net;
using System.Net.Http.Json;
using Solretor.Contracts;

namespace Solretor.Tests.Server;

/// <summary>Small helpers for calling the routes of people, units, floor and service sessions.</summary>
internal static class DiningCalls
{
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
        => c.PostAsJsonAsync("api/v1/areas", new AreaRequest(name, FloorLevelId: floorId)).Ok<AreaResponse>();

    public static Task<TableResponse> TableAsync(this HttpClient c, Guid areaId, string code, int seats = 4)
        => c.PostAsJsonAsync("api/v1/tables", new TableRequest(areaId, code, "Mesa " + code, seats)).Ok<TableResponse>();

    public static Task<SessionResponse> OpenAtAsync(this HttpClient c, params Guid[] tables)
        => c.PostAsJsonAsync("api/v1/service-sessions",
            new OpenSessionRequest(SessionKinds.DineIn, tables, 2, null, null)).Ok<SessionResponse>();
}
