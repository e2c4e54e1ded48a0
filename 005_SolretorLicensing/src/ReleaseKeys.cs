namespace Solretor.Licensing;

/// <summary>As chaves de pacote que nascem embutidas no binário.</summary>
public static class ReleaseKeys
{
    /// <summary>
    /// Carrega todas as chaves embutidas (<c>release-keys/*.release.public.pem</c>).
    /// O identificador da chave é o nome do arquivo, sem o sufixo — por isso os nomes de
    /// arquivo batem com os ids que vão nos manifestos assinados.
    /// </summary>
    public static LicenseKeyRing Embedded()
    {
        var ring = new LicenseKeyRing();
        var binary = typeof(ReleaseKeys).Assembly;

        // Resources outside release-keys/ are ignored, so only files placed there become trusted
        // keys.
        foreach (var resource in binary.GetManifestResourceNames()
            .Where(n => n.StartsWith("release-keys/", StringComparison.Ordinal)))
        {
            using var stream = binary.GetManifestResourceStream(resource)!;
            using var reader = new StreamReader(stream);
            // "release-keys/k1.release.public.pem" becomes key id "k1". Manifests must name keys
            // by that id.
            var keyId = resource["release-keys/".Length..].Replace(".release.public.pem", "", StringComparison.Ordinal);
            ring.Add(keyId, reader.ReadToEnd());
        }

        return ring;
    }
}
