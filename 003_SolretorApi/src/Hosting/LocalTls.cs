using System.Formats.Asn1;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.Options;

namespace Solretor.Api.Hosting;

/// <summary>The cabinet's own certificate authority and its server certificate.</summary>
/// <remarks>
/// Nothing about this is trusted by a browser: it exists so the peripherals can be reached
/// over an encrypted channel. The clients verify the chain and pin what they were told to
/// expect. The authority's key is kept under Data Protection, like every other secret.
/// </remarks>
public sealed class LocalTls : IDisposable
{
    /// <summary>How long a server certificate is issued for, never past the authority's own end.</summary>
    private static readonly TimeSpan LeafLifetime = TimeSpan.FromDays(397);

    /// <summary>Regenerate early rather than wait for the day it stops verifying.</summary>
    private static readonly TimeSpan RenewBefore = TimeSpan.FromDays(30);

    /// <summary>
    /// Changing this string makes the stored authority key unreadable: Data Protection only
    /// unprotects under the same purpose.
    /// </summary>
    private const string Purpose = "Solretor.LocalTls.AuthorityKey.v1";

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    private readonly string directory;
    private readonly TimeProvider time;
    private readonly ILogger log;
    private readonly IReadOnlyList<string> extraHosts;

    private readonly X509Certificate2 authority;
    private readonly IReadOnlyList<string> permittedNames;
    private volatile X509Certificate2 current;
    private IReadOnlyList<string> currentHosts;
    private readonly Lock renewal = new();

    private LocalTls(string directory, X509Certificate2 authority, IReadOnlyList<string> permittedNames,
        IReadOnlyList<string> extraHosts, TimeProvider time, ILogger log)
    {
        this.directory = directory;
        this.authority = authority;
        this.permittedNames = permittedNames;
        this.extraHosts = extraHosts;
        this.time = time;
        this.log = log;
        (current, currentHosts) = Issue();
    }

    /// <summary>The CA certificate, exported as it is copied to the clients. It holds no key.</summary>
    public X509Certificate2 Authority => authority;

    /// <summary>Where that same certificate sits on disk, for people to copy from.</summary>
    public string AuthorityPath => Path.Combine(directory, "solretor-ca.crt");

    public string Fingerprint => Fingerprints.Of(authority);
    public X509Certificate2 Current => current;
    public IReadOnlyList<string> Hosts => currentHosts;

    public static LocalTls LoadOrCreate(ServerPaths paths, IDataProtectionProvider protection,
        IOptions<SolretorOptions> options, TimeProvider time, ILogger log)
    {
        var directory = Path.Combine(paths.DataDirectory, "tls");
        Directory.CreateDirectory(directory);
        var cipher = protection.CreateProtector(Purpose);
        var keyFile = Path.Combine(directory, "ca.key");
        var certFile = Path.Combine(directory, "solretor-ca.crt");
        var namesFile = Path.Combine(directory, "ca.json");

        X509Certificate2 authority;
        IReadOnlyList<string> permittedNames;

        // All three files must exist; if any is missing a new authority is created and the old one
        // is overwritten, so pinned clients must be told the new fingerprint.
        if (File.Exists(keyFile) && File.Exists(certFile) && File.Exists(namesFile))
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportPkcs8PrivateKey(cipher.Unprotect(File.ReadAllBytes(keyFile)), out _);
            using var bare = X509CertificateLoader.LoadCertificateFromFile(certFile);
            authority = bare.CopyWithPrivateKey(ecdsa);
            // The permitted names come from the file, not from current configuration, so they stay
            // as they were when the authority was first made.
            permittedNames = JsonSerializer.Deserialize<AuthorityNames>(File.ReadAllText(namesFile), Json)!.Names;
        }
        else
        {
            // The names are fixed here, once; later edits to the extra hosts can only narrow what
            // the leaf covers, never widen the constraint.
            permittedNames = PermittedNamesAtCreation(options.Value.Tls.ExtraHosts);
            authority = CreateAuthority(permittedNames, time.GetUtcNow());
            // The key is protected before it is written, and the file is limited to its owner
            // outside Windows.
            WritePrivate(keyFile, cipher.Protect(authority.GetECDsaPrivateKey()!.ExportPkcs8PrivateKey()));
            File.WriteAllText(certFile, authority.ExportCertificatePem());
            File.WriteAllText(namesFile, JsonSerializer.Serialize(new AuthorityNames(permittedNames), Json));
            log.LogInformation("Local certificate authority created: {Fingerprint}",
                Fingerprints.Short(Fingerprints.Of(authority)));
        }

        // The extra hosts are passed on here as configured now; WantedHosts filters them against
        // the permitted names at every issue.
        return new LocalTls(directory, authority, permittedNames, options.Value.Tls.ExtraHosts, time, log);
    }

    /// <summary>Issues a fresh leaf when the host list changes or the current one nears its end.</summary>
    /// <remarks>
    /// The running server does not notice: it reads <see cref="Current"/> on the next
    /// connection. Nothing established is dropped, and nothing stops listening.
    /// </remarks>
    public bool RenewIfNeeded()
    {
        using (renewal.EnterScope())
        {
            var wanted = WantedHosts();
            // Host order is part of the comparison: WantedHosts sorts the addresses, so the same
            // set gives the same list, and a reordering alone does not trigger renewal.
            if (wanted.SequenceEqual(currentHosts, StringComparer.Ordinal) &&
                current.NotAfter.ToUniversalTime() - time.GetUtcNow().UtcDateTime > RenewBefore)
                return false;

            (current, currentHosts) = Issue();
            log.LogInformation("Server certificate renewed for {Hosts}", string.Join(", ", currentHosts));
            return true;
        }
    }

    private (X509Certificate2, IReadOnlyList<string>) Issue()
    {
        var hosts = WantedHosts();
        using var leafKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // The subject takes the first DNS name, for example "localhost"; "solretor" is used only
        // when every host parses as an address.
        var request = new CertificateRequest(
            "CN=" + (hosts.FirstOrDefault(h => !IPAddress.TryParse(h, out _)) ?? "solretor") + ", O=Solretor",
            leafKey, HashAlgorithmName.SHA256);

        var sans = new SubjectAlternativeNameBuilder();
        foreach (var host in hosts)
            if (IPAddress.TryParse(host, out var ip)) sans.AddIpAddress(ip);
            else sans.AddDnsName(host);
        request.CertificateExtensions.Add(sans.Build(false));
        // Not a CA and critical, so the leaf cannot sign further certificates under the
        // authority's constraints.
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
            [new Oid("1.3.6.1.5.5.7.3.1")], false)); // serverAuth
        request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
        request.CertificateExtensions.Add(
            X509AuthorityKeyIdentifierExtension.CreateFromCertificate(authority, true, false));

        var now = time.GetUtcNow();
        var until = now + LeafLifetime;
        var ca = authority.NotAfter.ToUniversalTime();
        // For example, a leaf issued 100 days before the authority ends is cut to 100 days rather
        // than 397.
        if (until > ca) until = new DateTimeOffset(ca);

        // Backdated a day so a client whose clock runs a little slow still accepts it; the 16-byte
        // random serial keeps each leaf distinct.
        using var signed = request.Create(authority, now.AddDays(-1), until, RandomNumberGenerator.GetBytes(16));
        using var withKey = signed.CopyWithPrivateKey(leafKey);

        // Windows' TLS stack will not always accept an ephemeral key: a PFX round trip
        // gives the certificate a key it can actually use.
        var pfx = withKey.Export(X509ContentType.Pfx);
        return (X509CertificateLoader.LoadPkcs12(pfx, null, X509KeyStorageFlags.DefaultKeySet), hosts);
    }

    /// <summary>What the leaf will be asked to cover: the fixed names, this machine, its LAN addresses.</summary>
    private IReadOnlyList<string> WantedHosts()
    {
        var machine = Environment.MachineName.ToLowerInvariant();
        List<string> wanted =
        [
            "localhost",
            machine + ".local",
            .. extraHosts.Select(h => h.Trim().ToLowerInvariant()),
        ];
        // The bare machine name goes in only when it was permitted when the authority was created.
        if (Permits(machine)) wanted.Add(machine);

        // Every LAN address right now. The name constraint already admits them all; the
        // SAN is what a client checks the address against, so it has to be issued with
        // them.
        var ips = LocalAddresses()
            .Where(a => PermittedNetworks.Any(n => InNetwork(a, n.Network, n.Prefix)))
            .Select(a => a.ToString());

        // Only what the authority constrains may be issued under it.
        return wanted.Where(h => Permits(h) && (!IPAddress.TryParse(h, out var a) ||
                PermittedNetworks.Any(n => InNetwork(a, n.Network, n.Prefix))))
            .Distinct(StringComparer.Ordinal)
            .Concat(ips.Append("127.0.0.1").Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal))
            .ToList();
    }

    /// <summary>
    /// A name "x" admits "x" and any "*.x"; a name starting with a dot admits only subdomains, for
    /// example ".local" admits "a.local" but not "local".
    /// </summary>
    private bool Permits(string host) => permittedNames.Any(p =>
        host == p || (p.StartsWith('.') ? host.EndsWith(p, StringComparison.Ordinal) : host.EndsWith("." + p, StringComparison.Ordinal)));

    private static IEnumerable<IPAddress> LocalAddresses()
    {
        try
        {
            // Only IPv4, since the constraint below lists IPv4 ranges only; a host IP outside them
            // would fail verification.
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(i => i.OperationalStatus == OperationalStatus.Up)
                .SelectMany(i => i.GetIPProperties().UnicastAddresses)
                .Select(a => a.Address)
                .Where(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a))
                .ToList();
        }
        catch (NetworkInformationException)
        {
            // When the interfaces cannot be read, the leaf still covers the names and 127.0.0.1.
            return [];
        }
    }

    /// <summary>The address ranges a cabinet is plausibly reached at.</summary>
    private static readonly (IPAddress Network, int Prefix)[] PermittedNetworks =
    [
        (IPAddress.Parse("10.0.0.0"), 8),      // private LANs
        (IPAddress.Parse("172.16.0.0"), 12),   // private LANs, and the WSL adapters inside them
        (IPAddress.Parse("192.168.0.0"), 16),
        (IPAddress.Parse("127.0.0.0"), 8),
    ];

    /// <summary>
    /// The names the authority may be asked to speak for, pinned at first creation.
    /// Persisted so restarting on a bigger network does not invalidate anything.
    /// </summary>
    private static IReadOnlyList<string> PermittedNamesAtCreation(IEnumerable<string> extraHosts)
    {
        var names = new List<string> { "local", "localhost" };
        var machine = Environment.MachineName.ToLowerInvariant();
        // A machine name containing a dot is left out, as it is not a single label.
        if (!machine.Contains('.', StringComparison.Ordinal) && machine.Length > 0) names.Add(machine);
        names.AddRange(extraHosts.Select(h => h.Trim().ToLowerInvariant())
            .Where(h => h.Length > 0));
        return names.Distinct(StringComparer.Ordinal).ToList();
    }

    private static X509Certificate2 CreateAuthority(IReadOnlyList<string> names, DateTimeOffset now)
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var serial = Convert.ToHexString(RandomNumberGenerator.GetBytes(4));
        var request = new CertificateRequest("CN=Solretor CA local " + serial + ", O=Solretor", key, HashAlgorithmName.SHA256);
        // The path length is zero: the authority signs leaves only, never an intermediate.
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, true, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(
            X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
        request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
        request.CertificateExtensions.Add(NameConstraints(names));

        // Twenty years, so the authority clients pinned outlives every leaf it will issue.
        using var bare = request.CreateSelfSigned(now.AddDays(-1), now.AddYears(20));
        // The PFX round trip marks the key Exportable, which the creation path in LoadOrCreate
        // needs to save it.
        return X509CertificateLoader.LoadPkcs12(
            bare.Export(X509ContentType.Pfx), null, X509KeyStorageFlags.Exportable);
    }

    /// <summary>The leaf may be for these names and addresses, so therefore only these.</summary>
    private static X509Extension NameConstraints(IReadOnlyList<string> names)
    {
        var writer = new AsnWriter(AsnEncodingRules.DER);
        using (writer.PushSequence())
        {
            // Only permittedSubtrees [0]; no excluded subtrees are written.
            using (writer.PushSequence(new Asn1Tag(TagClass.ContextSpecific, 0)))
            {
                foreach (var name in names)
                {
                    using (writer.PushSequence())
                        writer.WriteCharacterString(UniversalTagNumber.IA5String, name,
                            new Asn1Tag(TagClass.ContextSpecific, 2));
                }
                foreach (var (network, prefix) in PermittedNetworks)
                {
                    var mask = new byte[4];
                    // Builds the mask from the prefix: 12 gives FF F0 00 00.
                    for (var i = 0; i < prefix; i++) mask[i / 8] |= (byte)(0x80 >> i % 8);
                    using (writer.PushSequence())
                        writer.WriteOctetString([.. network.GetAddressBytes(), .. mask],
                            new Asn1Tag(TagClass.ContextSpecific, 7));
                }
            }
        }

        // id-ce-nameConstraints. Critical: the leaf belongs only to what is named here.
        return new X509Extension("2.5.29.30", writer.Encode(), true);
    }

    private static bool InNetwork(IPAddress address, IPAddress network, int prefix)
        => IPNetwork.TryParse($"{network}/{prefix}", out var range) && range.Contains(address);

    private static void WritePrivate(string path, byte[] content)
    {
        File.WriteAllBytes(path, content);
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
    }

    public void Dispose()
    {
        // Disposes only the latest leaf; leaves replaced earlier are left for the collector.
        current.Dispose();
        authority.Dispose();
    }

    private sealed record AuthorityNames(IReadOnlyList<string> Names);
}

/// <summary>A certificate's fingerprint: the identity a client pins.</summary>
public static class Fingerprints
{
    /// <summary>SHA-256 over the certificate's DER bytes, hex, uppercase.</summary>
    public static string Of(X509Certificate2 certificate) => Convert.ToHexString(SHA256.HashData(certificate.RawData));

    /// <summary>A fingerprint as four-character groups, so it can be read aloud.</summary>
    public static string Short(string fingerprint)
        => string.Join(' ', fingerprint[..32].Chunk(4).Select(c => new string(c)));
}
