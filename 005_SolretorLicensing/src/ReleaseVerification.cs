using System.Security.Cryptography;
using System.Text.Json;

namespace Solretor.Licensing;

/// <summary>Um pacote que não pode ser verificado. A mensagem diz, em português, por quê.</summary>
public sealed class ReleaseVerificationException(string message) : Exception(message);

/// <summary>
/// A verificação de integridade dos pacotes de atualização. Mesma desconfiança da licença:
/// o pacote que aterrissa na máquina do cliente só roda se for exatamente o que foi publicado.
///
/// O conferidor só pede as chaves públicas — vêm embutidas no binário.
/// </summary>
public static class ReleaseManifests
{
    /// <summary>
    /// Sign, Serialize and Verify share these options. Web defaults use camelCase names and read
    /// names case-insensitively.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };

    /// <summary>A tranca do manifesto, ao lado dele em manifest.sig.</summary>
    public static byte[] Sign(byte[] manifest, string keyId, ECDsa privateKey)
    {
        // IEEE P1363 gives a fixed-length r||s rather than DER. Verify must use the same format.
        var signature = privateKey.SignData(
            manifest, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);

        return JsonSerializer.SerializeToUtf8Bytes(
            new ReleaseSignature(keyId, Convert.ToBase64String(signature)), Json);
    }

    /// <summary>O manifesto de um pacote: cada arquivo da pasta, com seu hash e tamanho.</summary>
    public static ReleaseManifest Build(
        string root, string version, string rid, DateTimeOffset now, int? postgresMajor)
    {
        // The manifest and its signature are left out so the manifest never lists itself. Ordinal
        // sorting makes the bytes identical whatever the enumeration order or culture.
        var files = Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories)
            .Select(f => Relative(root, f))
            .Where(p => p is not ("manifest.json" or "manifest.sig"))
            .Order(StringComparer.Ordinal)
            .Select(p =>
            {
                var file = Path.Combine(root, p);
                return new ReleaseFile(p, Hash(file), new FileInfo(file).Length);
            })
            .ToList();

        // This format string must match the one Verify accepts.
        return new ReleaseManifest("solretor-release/v1", version, rid, now, postgresMajor, files);
    }

    /// <summary>O manifesto como é publicado e assinado.</summary>
    public static byte[] Serialize(ReleaseManifest manifest) =>
        JsonSerializer.SerializeToUtf8Bytes(manifest, Json);

    /// <summary>
    /// Confere a assinatura do manifesto com uma chave conhecida e devolve o manifesto lido.
    /// Assinatura ilegível, de chave desconhecida, que não confere ou manifesto de formato
    /// desconhecido — e o pacote inteiro é recusado.
    /// </summary>
    public static ReleaseManifest Verify(byte[] manifest, byte[] signature, LicenseKeyRing releaseKeys)
    {
        ReleaseSignature? envelope;
        try
        {
            // Malformed JSON is reported like an empty envelope, with the same message.
            envelope = JsonSerializer.Deserialize<ReleaseSignature>(signature, Json);
        }
        catch (JsonException)
        {
            envelope = null;
        }

        if (envelope is null || string.IsNullOrEmpty(envelope.KeyId) || string.IsNullOrEmpty(envelope.Signature))
        {
            throw new ReleaseVerificationException("Assinatura do pacote ilegível.");
        }

        if (!releaseKeys.TryGet(envelope.KeyId, out var key))
        {
            throw new ReleaseVerificationException(
                $"Pacote assinado por uma chave que esta versão não reconhece ({envelope.KeyId}).");
        }

        byte[] tranca;
        try
        {
            tranca = Convert.FromBase64String(envelope.Signature);
        }
        catch (FormatException)
        {
            throw new ReleaseVerificationException("Assinatura do pacote ilegível.");
        }

        // The signature covers the exact manifest bytes and is checked before the JSON is parsed.
        // A manifest must therefore be verified as received and never re-serialized.
        if (!key.VerifyData(manifest, tranca,
            HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
        {
            throw new ReleaseVerificationException(
                "A assinatura do pacote não confere: o pacote foi alterado ou não é do Solretor.");
        }

        var release = JsonSerializer.Deserialize<ReleaseManifest>(manifest, Json);
        if (release is null || release.Format != "solretor-release/v1" || string.IsNullOrEmpty(release.Version))
        {
            throw new ReleaseVerificationException("Formato de pacote desconhecido.");
        }

        return release;
    }

    /// <summary>
    /// Os arquivos da pasta conferem com o manifesto? Nem um arquivo a mais (jogado no meio),
    /// nem um a menos, nem uma letra trocada. O <paramref name="onlyUnder"/> limita a conferência
    /// aos arquivos cujo caminho começa por esse prefixo.
    /// </summary>
    public static void CheckFiles(ReleaseManifest manifest, string root, string? onlyUnder = null)
    {
        // A manifest listing the same path twice makes ToDictionary throw ArgumentException, not
        // ReleaseVerificationException.
        var expected = manifest.Files
            .Where(f => onlyUnder is null || f.Path.StartsWith(onlyUnder, StringComparison.Ordinal))
            .ToDictionary(f => f.Path, StringComparer.Ordinal);

        var found = Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories)
            .Select(f => Relative(root, f))
            .Where(p => p is not ("manifest.json" or "manifest.sig"))
            .Where(p => onlyUnder is null || p.StartsWith(onlyUnder, StringComparison.Ordinal))
            .ToList();

        // Extra files are rejected before any hashing starts.
        foreach (var extra in found)
        {
            if (!expected.ContainsKey(extra))
            {
                throw new ReleaseVerificationException($"O pacote tem um arquivo fora do manifesto: {extra}.");
            }
        }

        foreach (var file in expected.Values)
        {
            var path = Path.Combine(root, file.Path);
            if (!File.Exists(path))
            {
                throw new ReleaseVerificationException($"Falta no pacote: {file.Path}.");
            }

            // Size is compared first, so a file of the wrong length fails without being hashed.
            if (new FileInfo(path).Length != file.Size || Hash(path) != file.Sha256)
            {
                throw new ReleaseVerificationException($"Arquivo alterado no pacote: {file.Path}.");
            }
        }
    }

    /// <summary>O SHA256 de um arquivo, em minúsculas — o formato do sha256sum.</summary>
    public static string Hash(string file)
    {
        using var stream = File.OpenRead(file);
        return Convert.ToHexStringLower(SHA256.HashData(stream));
    }

    /// <summary>
    /// Forward slashes make paths found on Windows match the paths written in the manifest.
    /// </summary>
    private static string Relative(string root, string file) =>
        Path.GetRelativePath(root, file).Replace('\\', '/');
}
