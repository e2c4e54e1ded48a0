using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using Solretor.Contracts;
using Solretor.Licensing;
using Solretor.Printing;

namespace Solretor.PrintAgent;

/// Reaches the server over HTTP, optionally pinned to one certificate authority.
public sealed class AgentClient
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly Func<System.Security.Cryptography.X509Certificates.X509Certificate2?, HttpMessageHandler> handlers;

    public AgentClient(Func<System.Security.Cryptography.X509Certificates.X509Certificate2?, HttpMessageHandler> handlers)
    {
        this.handlers = handlers;
    }

    /// The production client: short connect timeout, and when an authority is pinned the
    /// certificate presented by the server is judged against exactly that authority.
    public static AgentClient Network() => new(authority => new SocketsHttpHandler
    {
        // A printer that cannot reach its server should say so within seconds rather than hang.
        ConnectTimeout = TimeSpan.FromSeconds(5),
        SslOptions = new System.Net.Security.SslClientAuthenticationOptions
        {
            // Where no private root is pinned this is exactly the default policy: the public web
            // PKI judges the server. Where a root is pinned the server's private certificate
            // cannot chain publicly, so it is judged by PinnedAuthority.Accepts against the one
            // pinned root instead.
            RemoteCertificateValidationCallback = (_, certificate, _, errors) => authority is null
            ? errors == System.Net.Security.SslPolicyErrors.None
            : PinnedAuthority.Accepts(certificate as System.Security.Cryptography.X509Certificates.X509Certificate2, errors, authority),
        },
    });

    /// Exchanges the one-time pairing code for an agent identity, pinning the server's private
    /// authority first when it publishes one. Production callers go through the single
    /// authority-publication confirmation in <see cref="AgentProgram.PairAsync"/>: the CA is
    /// fetched publicly and the operator is shown the short code of the authority received. No bytes
    /// of the authority are trusted before that confirmation.
    public async Task<AgentState> PairAsync(
        Uri server,
        string code,
        string name,
        Func<string, bool> confirm,
        CancellationToken ct)
    {
        Uri baseUri = server;
        System.Security.Cryptography.X509Certificates.X509Certificate2? authority = null;
        using (HttpClient plain = new(handlers(null)) { BaseAddress = server, Timeout = TimeSpan.FromSeconds(20) })
        {
            if (server.Scheme == Uri.UriSchemeHttp)
            {
                // Where the server advertises an authority, the pairing itself travels over it: the
                // CA is fetched publicly, and the operator confirms the short code of the CA received
                // against the server's window instead of re-reading a hex string off a screen.
                TlsInfoResponse? tls = await plain.GetFromJsonAsync<TlsInfoResponse>("api/v1/tls", Json, ct);
                if (tls is { Enabled: true, HttpsPort: { } tlsPort, Fingerprint: { } fingerprint, ShortCode: not null })
                {
                    byte[] ca = await plain.GetByteArrayAsync("tls/solretor-ca.crt", ct);
                    string received = Convert.ToHexString(SHA256.HashData(ca));
                    if (!string.Equals(
                            received,
                            fingerprint,
                            StringComparison.OrdinalIgnoreCase))
                    {
                        throw new AgentException(
                            "O certificado recebido não confere com o código publicado pelo servidor. Não continue: chame o responsável.");
                    }
                    if (!confirm(string.Join(' ', received[..32].Chunk(4).Select(c => new string(c)))))
                    {
                        throw new AgentException(
                            "Pareamento cancelado: o código do certificado não foi confirmado.");
                    }
                    authority = System.Security.Cryptography.X509Certificates.X509CertificateLoader.LoadCertificate(ca);
                    baseUri = new Uri($"https://{server.Host}:{tlsPort}/");
                }
            }
        }

        using HttpClient client = new(handlers(authority)) { BaseAddress = baseUri, Timeout = TimeSpan.FromSeconds(20) };
        using HttpResponseMessage response = await client.PostAsJsonAsync(
            "api/v1/print-agent/pair", new PrintAgentPairRequest(code, name), Json, ct);
        if (!response.IsSuccessStatusCode)
        {
            throw new AgentException(await ErrorAsync(response, ct));
        }
        PrintAgentPairedResponse info = (await response.Content.ReadFromJsonAsync<PrintAgentPairedResponse>(Json, ct))!;
        return new AgentState(
            baseUri.ToString(),
            info.AgentId,
            info.Name,
            info.UnitName,
            info.Token,
            authority is null ? null : Convert.ToBase64String(authority.RawData));
    }

    /// Where this agent gets work from.
    public IPrintJobSource Source(AgentState state) => new HttpPrintSource(this, state);

    /// A client for the server this agent paired with, pinned exactly as pairing showed.
    internal HttpClient ClientFor(AgentState state)
    {
        System.Security.Cryptography.X509Certificates.X509Certificate2? authority = state.PinnedAuthority is { } pem
            ? System.Security.Cryptography.X509Certificates.X509CertificateLoader.LoadCertificate(Convert.FromBase64String(pem))
            : null;
        return new HttpClient(handlers(authority))
        {
            BaseAddress = new Uri(state.ServerUrl),
            Timeout = TimeSpan.FromSeconds(30),
            DefaultRequestHeaders = { Authorization = new AuthenticationHeaderValue("Agent", state.Token) },
        };
    }

    internal static async Task<string> ErrorAsync(HttpResponseMessage response, CancellationToken ct)
    {
        try
        {
            ApiErrorBody? body = await response.Content.ReadFromJsonAsync<ApiErrorBody>(Json, ct);
            if (!string.IsNullOrWhiteSpace(body?.Message))
            {
                return body.Message;
            }
        }
        catch (JsonException)
        {
            // A proxy's plain-text error page is still an error; fall through to the status code.
        }
        return $"O servidor respondeu {(int)response.StatusCode}.";
    }

    /// <see cref="IPrintJobSource"/> over HTTP: one request to take a job, one to report back.
    private sealed class HttpPrintSource : IPrintJobSource
    {
        private readonly HttpClient http;

        public HttpPrintSource(AgentClient owner, AgentState state)
        {
            http = owner.ClientFor(state);
        }

        public async Task<DispatchJob?> NextAsync(CancellationToken ct)
        {
            using HttpResponseMessage response = await http.PostAsync("api/v1/print-agent/next", null, ct);
            if (response.StatusCode == HttpStatusCode.NoContent)
            {
                return null;
            }
            if (!response.IsSuccessStatusCode)
            {
                throw new AgentException(await ErrorAsync(response, ct));
            }
            PrintAgentJobResponse job = (await response.Content.ReadFromJsonAsync<PrintAgentJobResponse>(Json, ct))!;
            return new DispatchJob(job.Id, job.DocumentType, job.Payload, job.PrinterName, job.PrinterKind, job.Connection);
        }

        public async Task AcknowledgeAsync(Guid jobId, bool success, string? error, CancellationToken ct)
        {
            using HttpResponseMessage response = await http.PostAsJsonAsync(
                $"api/v1/print-agent/jobs/{jobId}/ack", new PrintAckRequest(success, error), Json, ct);
            if (!response.IsSuccessStatusCode)
            {
                throw new AgentException(await ErrorAsync(response, ct));
            }
        }
    }
}
