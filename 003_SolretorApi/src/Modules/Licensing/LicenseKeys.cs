/*
 * Builds the license key ring from public keys embedded in the assembly, adding development key
 * files from disk only when the options trust them. Each development key that is trusted or
 * missing, and an empty ring, produces a warning instead of stopping startup.
 */
using System.Reflection;
using Solretor.Api.Hosting;
using Solretor.Licensing;

namespace Solretor.Api.Modules.Licensing;

/// <summary>
/// Builds the set of license public keys this build trusts. Production keys
/// are embedded in the assembly; development keys are only added on top when
/// the options say to trust them.
/// </summary>
public static class LicenseKeys
{
    public static LicenseKeyRing Build(SolretorOptions options, ILogger log)
    {
        var ring = new LicenseKeyRing();
        var assembly = typeof(LicenseKeys).Assembly;

        foreach (var resource in assembly.GetManifestResourceNames()
                     .Where(n => n.StartsWith("license-keys/production/", StringComparison.Ordinal)))
        {
            using var stream = assembly.GetManifestResourceStream(resource)!;
            using var reader = new StreamReader(stream);
            // The key id is the resource name with the folder prefix and the file suffix removed.
            // For example, "license-keys/production/k1.production.public.pem" becomes "k1".
            var keyId = resource["license-keys/production/".Length..]
                .Replace(".production.public.pem", "", StringComparison.Ordinal);
            ring.Add(keyId, reader.ReadToEnd());
        }

        if (options.Licensing.TrustDevelopmentKeys)
        {
            foreach (var (keyId, path) in options.Licensing.DevelopmentPublicKeys)
            {
                var resolved = KeyFiles.Resolve(path, null);
                // A missing file is only logged, so the ring is built without that key.
                if (File.Exists(resolved))
                {
                    ring.Add(keyId, File.ReadAllText(resolved));
                    log.LogWarning("Trusting DEVELOPMENT license key {KeyId} from {Path}. " +
                                   "Never on a customer installation.", keyId, resolved);
                }
                else
                {
                    log.LogWarning("Development license key {KeyId} not found at {Path}", keyId, resolved);
                }
            }
        }

        // An empty ring is still returned, so licenses are reported invalid rather than startup
        // failing.
        if (ring.KeyIds.Count == 0)
        {
            log.LogWarning("No license public key is trusted by this build: " +
                           "every license will be reported INVALID");
        }

        return ring;
    }
}
