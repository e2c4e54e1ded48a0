using System.Text.Json;

namespace Solretor.ServiceDefaults;

/// <summary>
/// The one JSON shape of the server: web defaults (camelCase, case-insensitive reading), for
/// responses, stored documents, print payloads and realtime messages alike.
/// </summary>
public static class MesaJson
{
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);

    public static string Serialize<T>(T value) => JsonSerializer.Serialize(value, Options);
}
