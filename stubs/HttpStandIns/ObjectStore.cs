// Stand-in for an S3-compatible object store (path-style: /{bucket}/{key}) on loopback, which is
// also what the release feed is: PUT stores the body under DIR/{bucket}/{key} (refused when it does
// not match x-amz-content-sha256), GET returns a stored object, GET /{bucket}?list-type=2&prefix=P
// lists the keys, DELETE removes one. Signatures are not checked.
using System.Security.Cryptography;
using System.Xml.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;

namespace Solretor.StandIns;

public static class ObjectStore
{
    public static WebApplication Create(string url, string directory)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls(url);
        var app = builder.Build();
        var root = Path.GetFullPath(directory);
        app.Run(async http =>
        {
            var path = Uri.UnescapeDataString(http.Request.Path.Value!.TrimStart('/'));
            var slash = path.IndexOf('/');
            var bucket = slash < 0 ? path : path[..slash];
            var key = slash < 0 ? "" : path[(slash + 1)..];
            var file = Path.GetFullPath(Path.Combine(root, bucket, key));
            if (bucket.Length == 0 || !file.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.Ordinal))
            {
                await ErrorAsync(http, 400, "InvalidURI", path);
                return;
            }

            switch (http.Request.Method, key.Length)
            {
                case ("GET", 0):
                    var prefix = http.Request.Query["prefix"].ToString();
                    var bucketDirectory = Path.Combine(root, bucket);
                    // A bucket folder that does not exist lists as empty here, while S3 answers
                    // 404 NoSuchBucket. The listing is also never cut at a page size, so
                    // IsTruncated is always false and no continuation token is given.
                    IEnumerable<(string Key, FileInfo File)> contents = Directory.Exists(bucketDirectory)
                        ? Directory.EnumerateFiles(bucketDirectory, "*", SearchOption.AllDirectories)
                            .Select(f => (Key: Path.GetRelativePath(bucketDirectory, f).Replace('\\', '/'), File: new FileInfo(f)))
                            .Where(o => o.Key.StartsWith(prefix, StringComparison.Ordinal))
                            .OrderBy(o => o.Key, StringComparer.Ordinal)
                        : [];
                    XNamespace s3 = "http://s3.amazonaws.com/doc/2006-03-01/";
                    http.Response.ContentType = "application/xml";
                    await http.Response.WriteAsync(new XElement(s3 + "ListBucketResult",
                        new XElement(s3 + "Name", bucket), new XElement(s3 + "Prefix", prefix),
                        new XElement(s3 + "IsTruncated", "false"),
                        contents.Select(o => new XElement(s3 + "Contents",
                            new XElement(s3 + "Key", o.Key), new XElement(s3 + "Size", o.File.Length)))).ToString());
                    break;
                case ("GET", _) when File.Exists(file):
                    http.Response.ContentType = "application/octet-stream";
                    await http.Response.SendFileAsync(file);
                    break;
                case ("GET", _):
                    await ErrorAsync(http, 404, "NoSuchKey", key);
                    break;
                case ("PUT", > 0):
                    Directory.CreateDirectory(Path.GetDirectoryName(file)!);
                    var partial = file + ".parcial";
                    await using (var output = File.Create(partial))
                        await http.Request.Body.CopyToAsync(output);
                    var declared = http.Request.Headers["x-amz-content-sha256"].ToString();
                    await using (var written = File.OpenRead(partial))
                        if (declared.Length > 0 && declared != "UNSIGNED-PAYLOAD"
                            && !string.Equals(declared, Convert.ToHexStringLower(await SHA256.HashDataAsync(written)), StringComparison.OrdinalIgnoreCase))
                        {
                            written.Close();
                            File.Delete(partial);
                            await ErrorAsync(http, 400, "BadDigest", key);
                            return;
                        }
                    // A successful PUT answers 200 with no ETag header, while S3 returns the
                    // stored object's ETag.
                    File.Move(partial, file, overwrite: true);
                    break;
                case ("DELETE", > 0):
                    File.Delete(file);
                    http.Response.StatusCode = 204;
                    break;
                default:
                    await ErrorAsync(http, 405, "MethodNotAllowed", path);
                    break;
            }
        });
        return app;
    }

    private static Task ErrorAsync(HttpContext http, int status, string code, string resource)
    {
        http.Response.StatusCode = status;
        http.Response.ContentType = "application/xml";
        // The Message element repeats the code, where S3 puts a readable explanation.
        return http.Response.WriteAsync(new XElement("Error", new XElement("Code", code),
            new XElement("Message", code), new XElement("Resource", resource)).ToString());
    }
}
