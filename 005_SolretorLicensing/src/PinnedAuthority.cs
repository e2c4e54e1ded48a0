using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Solretor.Licensing;

/// <summary>
/// A decisão de confiar do cliente HTTP do checador de licenças, com os erros de política que a
/// plataforma relata e a autoridade fixada que deve ancorar a cadeia.
///
/// Certificado ausente ou com nome que não bate é recusado antes de montar a cadeia; depois, a
/// cadeia só é aceita se terminar exatamente na autoridade fixada.
/// </summary>
public static class PinnedAuthority
{
    public static bool Accepts(
        X509Certificate2? certificate, SslPolicyErrors errors, X509Certificate2 authority, DateTime? now = null)
    {
        // Other platform errors, such as a chain not trusted by the system store, are not checked
        // here. The chain is rebuilt below against the pinned authority alone.
        if (certificate is null ||
            (errors & (SslPolicyErrors.RemoteCertificateNotAvailable |
                       SslPolicyErrors.RemoteCertificateNameMismatch)) != 0)
        {
            return false;
        }

        using var chain = new X509Chain();
        chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        chain.ChainPolicy.CustomTrustStore.Add(authority);
        // No revocation lookup is made, so building the chain needs no network access.
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;

        if (now is { } moment)
        {
            chain.ChainPolicy.VerificationTime = moment;
        }

        // Raw bytes are compared, so a different certificate with the same subject cannot end the
        // chain.
        return chain.Build(certificate) &&
               chain.ChainElements[^1].Certificate.RawData.AsSpan()
                   .SequenceEqual(authority.RawData.AsSpan());
    }
}
