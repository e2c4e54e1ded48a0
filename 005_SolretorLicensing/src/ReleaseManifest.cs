namespace Solretor.Licensing;

public sealed record ReleaseFile(string Path, string Sha256, long Size);

/// <summary>
/// The manifest of a finished release bundle. It names every file the bundle contains, with its
/// hash and size. Its signature is stored beside it in <c>manifest.sig</c>.
/// </summary>
public sealed record ReleaseManifest(
    string Format,
    string Version,
    string Rid,
    DateTimeOffset CreatedAt,
    int? PostgresMajor,
    IReadOnlyList<ReleaseFile> Files)
{
    /// <summary>
    /// Expected value of Format for this manifest layout.
    /// </summary>
    public const string FormatV1 = "solretor-release/v1";

    public const string FileName = "manifest.json";
    /// <summary>
    /// Holds the ReleaseSignature, kept outside manifest.json because the signature covers the
    /// manifest itself.
    /// </summary>
    public const string SignatureFileName = "manifest.sig";
}
