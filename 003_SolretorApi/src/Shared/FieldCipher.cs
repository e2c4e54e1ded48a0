using System.Security.Cryptography;
using System.Text;

namespace Solretor.Api.Shared;

/// <summary>
/// Encrypts single column values with AES-256-GCM under a key derived from the installation's
/// data key (<see cref="InstallationKeys"/>). A value is stored as <c>enc1:</c> followed by
/// base64 of nonce (12 bytes), ciphertext and tag (16 bytes); the associated data
/// (<see cref="EncryptedColumns.Aad"/>) ties it to its table and column. Each encryption uses a
/// fresh nonce, so equal values do not look equal in the database.
/// </summary>
public sealed class FieldCipher(InstallationKeys keys)
{
    public const string Prefix = "enc1:";
    private const int NonceSize = 12;
    private const int TagSize = 16;
    private static readonly byte[] Purpose = "solretor-field/v1"u8.ToArray();

    private readonly Lock sync = new();
    private (string KeyId, byte[] Key)? derived;

    /// <summary>The data key currently in use; <see cref="Infrastructure.MesaDbContext"/> builds a model per key.</summary>
    public string KeyId => keys.KeyId;

    public string? Encrypt(string? value, string aad)
    {
        if (value is null)
        {
            return null;
        }

        var plain = Encoding.UTF8.GetBytes(value);
        var sealedValue = new byte[NonceSize + plain.Length + TagSize];
        var nonce = sealedValue.AsSpan(0, NonceSize);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(Key(), TagSize);
        aes.Encrypt(nonce, plain, sealedValue.AsSpan(NonceSize, plain.Length),
            sealedValue.AsSpan(NonceSize + plain.Length), Encoding.UTF8.GetBytes(aad));
        return Prefix + Convert.ToBase64String(sealedValue);
    }

    /// <summary>
    /// Values without the prefix are plaintext written before encryption at rest and come back as
    /// they are. A value that does not open with this key and associated data throws
    /// <see cref="CryptographicException"/>.
    /// </summary>
    public string? Decrypt(string? stored, string aad)
    {
        if (stored is null || !stored.StartsWith(Prefix, StringComparison.Ordinal))
        {
            return stored;
        }

        byte[] sealedValue;
        try
        {
            sealedValue = Convert.FromBase64String(stored[Prefix.Length..]);
        }
        catch (FormatException exception)
        {
            throw new CryptographicException("Valor cifrado ilegível.", exception);
        }

        if (sealedValue.Length < NonceSize + TagSize)
        {
            throw new CryptographicException("Valor cifrado truncado.");
        }

        var length = sealedValue.Length - NonceSize - TagSize;
        var plain = new byte[length];
        using var aes = new AesGcm(Key(), TagSize);
        aes.Decrypt(sealedValue.AsSpan(0, NonceSize), sealedValue.AsSpan(NonceSize, length),
            sealedValue.AsSpan(NonceSize + length), plain, Encoding.UTF8.GetBytes(aad));
        return Encoding.UTF8.GetString(plain);
    }

    /// <summary>
    /// The column key, derived again whenever the installation adopts another data key (a restore
    /// from another machine).
    /// </summary>
    private byte[] Key()
    {
        var material = keys.Current;
        lock (sync)
        {
            if (derived is not { } current || current.KeyId != material.KeyId)
            {
                current = (material.KeyId, HKDF.DeriveKey(HashAlgorithmName.SHA256, material.DataKey, 32, info: Purpose));
                derived = current;
            }

            return current.Key;
        }
    }
}
