namespace Solretor.Api.Hosting;

/// <summary>
/// HTTPS settings of the server.
/// </summary>
public sealed class TlsOptions
{
    public bool Enabled { get; set; } = true;
    public int HttpsPort { get; set; } = 8443;

    /// <summary>Additional host names and IPs.</summary>
    public List<string> ExtraHosts { get; set; } = [];

    /// <summary>
    /// Off by default, so plain HTTP requests are not redirected to HTTPS.
    /// </summary>
    public bool RedirectHttp { get; set; } = false;
}
