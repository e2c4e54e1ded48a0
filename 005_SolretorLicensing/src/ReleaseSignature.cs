namespace Solretor.Licensing;

/// <summary>
/// The signature envelope for a <see cref="ReleaseManifest"/>: a key id plus the signature.
/// </summary>
public sealed record ReleaseSignature(string KeyId, string Signature);
