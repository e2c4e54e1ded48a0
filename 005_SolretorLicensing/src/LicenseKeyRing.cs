/*
 * Keeps ECDSA public keys by id for license signature checks: Add imports PEM keys and chains,
 * TryGet looks one up by id, and Dispose releases the held keys.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace Solretor.Licensing;

/// <summary>Trusted license-signing public keys by key id.</summary>
public sealed class LicenseKeyRing : IDisposable
{
    private readonly Dictionary<string, ECDsa> keys = new(StringComparer.Ordinal);

    public IReadOnlyCollection<string> KeyIds => keys.Keys;

    public LicenseKeyRing Add(string keyId, string publicKeyPem)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(keyId);
        var ecdsa = ECDsa.Create();
        ecdsa.ImportFromPem(publicKeyPem);
        // A key of any size other than 256 bits is disposed before the throw, so it is not left
        // open.
        if (ecdsa.KeySize != 256)
        {
            ecdsa.Dispose();
            throw new ArgumentException($"License key {keyId} must be ECDSA P-256.");
        }
        // An id already present is overwritten with the new key.
        keys[keyId] = ecdsa;
        return this;
    }

    internal bool TryGet(string keyId, out ECDsa key) => keys.TryGetValue(keyId, out key!);

    public void Dispose()
    {
        foreach (var key in keys.Values) key.Dispose();
        keys.Clear();
    }
}
