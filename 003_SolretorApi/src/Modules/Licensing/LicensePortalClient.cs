using System.Net;
using System.Text.Json;

namespace Solretor.Api.Modules.Licensing;

/// <summary>
/// Client of the license portal. Network failures come back as an answer instead of an
/// exception: a portal refusal and a network outage are different answers the caller
/// handles apart.
/// </summary>
public sealed class LicensePortalClient(IHttpClientFactory clients, ILogger<LicensePortalClient> log)
{
    /// <summary>
    /// Must match the name the named HttpClient is registered under; the relative paths below rely
    /// on that client's base address.
    /// </summary>
    public const string HttpClientName = "license-portal";

    /// <summary>First contact: an account code plus the machine's public identification.</summary>
    public Task<PortalAnswer> ActivateAsync(string code, string activationRequest, CancellationToken ct) =>
        SendAsync("api/v1/activations", new { code, activationRequest }, token: null, ct);

    /// <summary>
    /// A renewal: the old token plus a **fresh** identification of the machine.
    /// </summary>
    public Task<PortalAnswer> RenewAsync(string token, string activationRequest, CancellationToken ct) =>
        SendAsync("api/v1/renewals", new { activationRequest }, token, ct);

    /// <summary>
    /// Only network, timeout and unparsable-body failures become an answer with no status;
    /// cancellation by the caller still throws.
    /// </summary>
    private async Task<PortalAnswer> SendAsync(string path, object body, string? token, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, path)
        {
            Content = JsonContent.Create(body, options: Json),
        };
        if (token is not null)
        {
            request.Headers.Authorization = new("Bearer", token);
        }

        try
        {
            var client = clients.CreateClient(HttpClientName);
            using var response = await client.SendAsync(request, ct);
            var raw = await response.Content.ReadAsStringAsync(ct);

            // An empty body (a 204, for example) leaves root null, so Text() returns null instead
            // of Parse throwing on empty input.
            using var document = string.IsNullOrWhiteSpace(raw) ? null : JsonDocument.Parse(raw);
            var root = document?.RootElement;

            if (!response.IsSuccessStatusCode)
            {
                // The portal's own "message" wins; otherwise the status code is shown, e.g. "O
                // portal respondeu 503.".
                return new PortalAnswer(response.StatusCode, null, null, Text(root, "message") ?? $"O portal respondeu {(int)response.StatusCode}.");
            }

            // The license content may sit under a "license" object or at the top level; the token
            // is always read from the top level.
            var nested = root is { } value && value.TryGetProperty("license", out var license) ? license : root;
            return new PortalAnswer(response.StatusCode, Text(nested, "content"), Text(root, "installationToken"), null);
        }
        catch (Exception failure) when (failure is HttpRequestException or TaskCanceledException or JsonException && !ct.IsCancellationRequested)
        {
            log.LogWarning("License portal unreachable at {Path}: {Reason}", path, failure.Message);
            return new PortalAnswer(null, null, null, "Sem conexão com licencas.example.");
        }
    }

    /// <summary>
    /// Null unless the element is an object holding that property as a JSON string; numbers, nulls
    /// and arrays all give null.
    /// </summary>
    private static string? Text(JsonElement? element, string property) =>
        element is { ValueKind: JsonValueKind.Object } value && value.TryGetProperty(property, out var found) && found.ValueKind == JsonValueKind.String
            ? found.GetString() : null;

    /// <summary>
    /// Web defaults give camelCase names, so the anonymous bodies go out as "code" and
    /// "activationRequest".
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
}
