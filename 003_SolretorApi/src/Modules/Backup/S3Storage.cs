/*
 * Each public call builds an object key or query plus a payload hash and passes them to SendAsync,
 * which forms the address, computes the SigV4 canonical request, string to sign and signature from
 * the configured bucket, region and credentials, and sends the request. The signing timestamp
 * comes from the injected time provider. A successful response is handed back for the caller to
 * dispose. Transport errors, timeouts and refused requests are turned into exceptions inside
 * SendAsync, so callers only see success.
 */
using System.Globalization;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;

namespace Solretor.Api.Modules.Backup;

/// <summary>An object in the bucket: its full key and its size in bytes.</summary>
public sealed record RemoteObject(string Key, long Size);

/// <summary>
/// The little of S3 the off-site copy needs — list, put, delete — spoken directly over HTTP with
/// AWS Signature Version 4, so any S3-compatible store works. Requests use path-style addresses
/// (<c>{Endpoint}/{Bucket}/{key}</c>). Every failure surfaces as <see cref="RemoteStorageException"/>.
/// </summary>
public sealed class S3Storage(HttpClient http, RemoteBackupOptions settings, TimeProvider time)
{
    private const string Service = "s3";
    /// <summary>
    /// Used as the signed payload hash for requests that carry no body (list and delete); the
    /// signed hash must match the body actually sent.
    /// </summary>
    private const string EmptyPayloadHash = "e3b0c44298fc1c149afbf4c8996fb92427ae41e4649b934ca495991b7852b855";

    /// <summary>Every object whose key starts with <paramref name="prefix"/>, following the listing's pages.</summary>
    public async Task<IReadOnlyList<RemoteObject>> ListAsync(string prefix, CancellationToken ct)
    {
        var objects = new List<RemoteObject>();
        string? continuation = null;
        do
        {
            // SigV4 needs query parameters sorted by name, and the same ordinal-sorted dictionary
            // builds both the URL and the signed query, so they agree: continuation-token,
            // list-type, prefix.
            var query = new SortedDictionary<string, string>(StringComparer.Ordinal)
            {
                ["list-type"] = "2",
                ["prefix"] = prefix,
            };
            if (continuation is not null) query["continuation-token"] = continuation;

            // An empty key leaves the path as just the bucket, which is what a listing addresses.
            using var response = await SendAsync(HttpMethod.Get, "", query, null, EmptyPayloadHash, ct);
            var document = XDocument.Parse(await response.Content.ReadAsStringAsync(ct));
            // Elements are matched by local name, so the response's XML namespace does not matter.
            foreach (var item in Children(document.Root, "Contents"))
            {
                // A missing Key becomes "" and an unparsable Size becomes 0, so one odd entry does
                // not fail the whole listing.
                objects.Add(new RemoteObject(
                    Value(item, "Key") ?? "",
                    long.TryParse(Value(item, "Size"), CultureInfo.InvariantCulture, out var size) ? size : 0));
            }

            // Paging stops unless IsTruncated is exactly "true" and a token is present; a
            // truncated page without a token also ends the loop.
            continuation = Value(document.Root, "IsTruncated") == "true" ? Value(document.Root, "NextContinuationToken") : null;
        }
        while (continuation is not null);

        return objects;
    }

    /// <summary>Uploads a local file under <paramref name="key"/>, replacing any object there.</summary>
    public async Task PutAsync(string key, string filePath, CancellationToken ct)
    {
        // The payload hash is part of the signature, so the file is read once to hash it and once
        // to send it.
        string payloadHash;
        await using (var hashing = File.OpenRead(filePath))
            payloadHash = Convert.ToHexStringLower(await SHA256.HashDataAsync(hashing, ct));

        await using var file = File.OpenRead(filePath);
        var content = new StreamContent(file);
        content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        // The length is taken from the same file that was hashed; if the file changed between the
        // two reads, the signed hash would no longer match the body.
        content.Headers.ContentLength = file.Length;
        // Only success matters here: SendAsync has already thrown on failure, so the response is
        // just disposed.
        using var response = await SendAsync(HttpMethod.Put, key, null, content, payloadHash, ct);
    }

    /// <summary>Removes the object; S3 answers success for a key that is already gone.</summary>
    public async Task DeleteAsync(string key, CancellationToken ct)
    {
        using var response = await SendAsync(HttpMethod.Delete, key, null, null, EmptyPayloadHash, ct);
    }

    private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string key,
        SortedDictionary<string, string>? query, HttpContent? content, string payloadHash, CancellationToken ct)
    {
        // The bucket is fully escaped, while the key keeps its slashes, so "a b/c.enc" becomes
        // "a%20b/c.enc".
        var canonicalPath = "/" + Encode(settings.Bucket, keepSlash: false)
                            + (key.Length > 0 ? "/" + Encode(key, keepSlash: true) : "");
        var canonicalQuery = query is null
            ? ""
            : string.Join('&', query.Select(p => Encode(p.Key, false) + "=" + Encode(p.Value, false)));
        Uri address;
        try
        {
            // Trimming the endpoint's trailing slash avoids a double slash before the bucket.
            address = new Uri(settings.Endpoint.TrimEnd('/') + canonicalPath + (canonicalQuery.Length > 0 ? "?" + canonicalQuery : ""));
        }
        catch (UriFormatException)
        {
            throw new RemoteStorageException($"Endereço do armazenamento remoto inválido: {settings.Endpoint}");
        }

        var now = time.GetUtcNow().UtcDateTime;
        var amzDate = now.ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture);
        var day = now.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
        // The port is kept only when it is not the default, e.g. localhost:9000. The same value is
        // signed and set as the Host header, so the two agree.
        var host = address.IsDefaultPort ? address.Host : $"{address.Host}:{address.Port}";
        const string signedHeaders = "host;x-amz-content-sha256;x-amz-date";

        // The empty element produces the blank line that ends the header block, before the
        // signed-header list.
        var canonicalRequest = string.Join('\n',
            method.Method,
            // The path of the URI, already encoded once: S3 signs it without encoding it again.
            address.AbsolutePath,
            canonicalQuery,
            $"host:{host}",
            $"x-amz-content-sha256:{payloadHash}",
            $"x-amz-date:{amzDate}",
            "",
            signedHeaders,
            payloadHash);
        // The credential scope ties the signature to this day, region and service.
        var scope = $"{day}/{settings.Region}/{Service}/aws4_request";
        var stringToSign = string.Join('\n', "AWS4-HMAC-SHA256", amzDate, scope,
            Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(canonicalRequest))));

        // Each HMAC result keys the next one: the secret with the day, then region, service and
        // "aws4_request"; the final key signs the string.
        var signingKey = Hmac(Encoding.UTF8.GetBytes("AWS4" + settings.SecretKey), day);
        signingKey = Hmac(signingKey, settings.Region);
        signingKey = Hmac(signingKey, Service);
        signingKey = Hmac(signingKey, "aws4_request");
        var signature = Convert.ToHexStringLower(Hmac(signingKey, stringToSign));

        using var request = new HttpRequestMessage(method, address) { Content = content };
        request.Headers.Host = host;
        request.Headers.TryAddWithoutValidation("x-amz-date", amzDate);
        request.Headers.TryAddWithoutValidation("x-amz-content-sha256", payloadHash);
        request.Headers.TryAddWithoutValidation("Authorization",
            $"AWS4-HMAC-SHA256 Credential={settings.AccessKey}/{scope}, SignedHeaders={signedHeaders}, Signature={signature}");

        HttpResponseMessage response;
        try
        {
            // Returns once the headers arrive; the body is read later, by the caller or by the
            // error path below.
            response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        }
        catch (HttpRequestException exception)
        {
            throw new RemoteStorageException($"Não foi possível falar com o armazenamento remoto: {exception.Message}");
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new RemoteStorageException("O armazenamento remoto não respondeu a tempo.");
        }

        // The successful response is returned undisposed, and the caller owns it.
        if (response.IsSuccessStatusCode) return response;

        using (response)
        {
            var body = await response.Content.ReadAsStringAsync(ct);
            string? code = null, message = null;
            try
            {
                // A body with no Code or Message leaves them null, since Value tolerates missing
                // elements.
                var error = XDocument.Parse(body).Root;
                code = Value(error, "Code");
                message = Value(error, "Message");
            }
            catch (System.Xml.XmlException)
            {
                // Not an S3 error document; the status says enough.
            }

            // For a 403 with code AccessDenied and message "Access Denied" on a delete, this gives
            // "DELETE (403 AccessDenied): Access Denied".
            throw new RemoteStorageException(
                $"O armazenamento remoto recusou {method.Method} ({(int)response.StatusCode}{(code is null ? "" : " " + code)}){(message is null ? "" : ": " + message)}");
        }
    }

    private static byte[] Hmac(byte[] key, string data) => HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(data));

    /// <summary>
    /// SigV4 encoding: everything but the unreserved characters as upper-case %XX of UTF-8, with '/'
    /// kept in object keys.
    /// </summary>
    private static string Encode(string value, bool keepSlash)
    {
        var text = new StringBuilder(value.Length * 2);
        foreach (var b in Encoding.UTF8.GetBytes(value))
        {
            // Each UTF-8 byte is tested on its own; bytes of non-ASCII characters are 0x80 or
            // above and never match, so "ç" becomes "%C3%A7".
            var c = (char)b;
            if (c is >= 'A' and <= 'Z' or >= 'a' and <= 'z' or >= '0' and <= '9' or '-' or '_' or '.' or '~'
                || (keepSlash && c == '/'))
                text.Append(c);
            else
                text.Append('%').Append(b.ToString("X2", CultureInfo.InvariantCulture));
        }

        return text.ToString();
    }

    /// <summary>
    /// A null parent yields an empty sequence instead of throwing.
    /// </summary>
    private static IEnumerable<XElement> Children(XElement? parent, string name) =>
        parent?.Elements().Where(e => e.Name.LocalName == name) ?? [];

    private static string? Value(XElement? parent, string name) => Children(parent, name).FirstOrDefault()?.Value;
}
