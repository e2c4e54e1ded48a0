namespace Solretor.Desktop.Services;

/// <summary>The connection a process starts from: a `--server` override wins over the saved
/// server.</summary>
public sealed record StartupOptions(string? ServerUrlOverride)
{
    public const string ServerArgument = "--server";
    public const string ServerEnvironmentVariable = "SOLRETOR_SERVER_URL";

    /// <param name="getEnvironmentVariable">Injected so tests never touch the real environment.</param>
    public static StartupOptions Parse(
        IReadOnlyList<string> args, Func<string, string?> getEnvironmentVariable)
    {
        string? value = null;
        for (var i = 0; i < args.Count; i++)
        {
            // The last occurrence wins; a bare --server at the end of args with no value after it
            // is ignored.
            if (args[i] == ServerArgument && i + 1 < args.Count) value = args[i + 1];
            else if (args[i].StartsWith(ServerArgument + "=", StringComparison.Ordinal))
                value = args[i][(ServerArgument.Length + 1)..];
        }
        // The environment variable is consulted only when no argument supplied a value.
        value ??= getEnvironmentVariable(ServerEnvironmentVariable);
        // Whitespace-only values count as absent, so an empty override never beats the saved
        // server.
        return new StartupOptions(string.IsNullOrWhiteSpace(value) ? null : value.Trim());
    }
}

/// <summary>Accepts what an operator actually types to reach the server: a host, a host:port, or
/// a URL — with or without the scheme. Anything else is rejected before it is saved, so a typo
/// can't poison desktop.json with an unparseable Uri.</summary>
public static class ServerAddress
{
    public static bool TryNormalize(string? input, out Uri? uri)
    {
        uri = null;
        var raw = input?.Trim();
        if (string.IsNullOrEmpty(raw)) return false;
        if (!raw.Contains("://", StringComparison.Ordinal)) raw = "http://" + raw;
        if (!Uri.TryCreate(raw, UriKind.Absolute, out var parsed)) return false;
        // Schemes other than http and https are refused, as are absolute URIs without a host.
        if ((parsed.Scheme != Uri.UriSchemeHttp && parsed.Scheme != Uri.UriSchemeHttps) || string.IsNullOrEmpty(parsed.Host))
            return false;
        // Authority only: any path/query the operator typed is discarded rather than carried into
        // every request the BaseAddress is combined with.
        uri = new Uri(parsed.GetLeftPart(UriPartial.Authority) + "/");
        return true;
    }

    /// <summary>Shown to the operator — the bare host:port without the trailing slash.</summary>
    public static string Display(Uri uri) => uri.GetLeftPart(UriPartial.Authority);
}
