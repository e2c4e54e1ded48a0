using Solretor.Api.Hosting;
using Solretor.Licensing;

namespace Solretor.Api.Modules.Updates;

/// <summary>
/// The keys release manifests are trusted against: the embedded keys, plus any development-only
/// key files when the install has opted into trusting development keys.
/// </summary>
public sealed record ReleaseTrust(LicenseKeyRing Keys)
{
    public static ReleaseTrust Build(SolretorOptions options, ILogger log)
    {
        var keys = ReleaseKeys.Embedded();

        if (options.Licensing.TrustDevelopmentKeys)
        {
            foreach (var file in options.Updates.DevelopmentReleaseKeyFiles)
            {
                // The key id is the file name with ".public.pem" removed, so "dev.public.pem"
                // becomes "dev". The match is case-sensitive.
                var keyId = Path.GetFileName(file).Replace(".public.pem", "", StringComparison.Ordinal);
                var resolved = KeyFiles.Resolve(file, baseDirectory: null);
                // A listed file that does not exist is skipped without any warning.
                if (!File.Exists(resolved))
                    continue;

                keys.Add(keyId, File.ReadAllText(resolved));
                // The warning is logged once for each key actually added.
                log.LogWarning("Trusting DEVELOPMENT release key {KeyId} from {Path}. Never on a customer installation.", keyId, resolved);
            }
        }

        return new ReleaseTrust(keys);
    }
}
