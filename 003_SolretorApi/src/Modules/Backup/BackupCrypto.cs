/*
 * Encrypts a file into a chunked AES-GCM container and decrypts it back. The file layout is the
 * magic bytes, a 4-byte big-endian header length, the JSON header, and then for each chunk a
 * 4-byte length, the ciphertext and a 16-byte tag. Both directions share the nonce and AAD
 * builders and ReadFullAsync. The exact header bytes go into every chunk's authenticated data, so
 * a changed header fails authentication. On decryption, the caller's callback picks the key after
 * seeing the parsed header.
 */
using System.Security.Cryptography;
using System.Buffers.Binary;
using System.Text.Json;
using Solretor.Api.Shared;

namespace Solretor.Api.Modules.Backup;

// The whole archive is wrapped in one encrypted container, opened with a key chosen from its header.
// AES-GCM per chunk, with the chunk counter and a last-chunk flag bound into the authenticated data,
// detects reordering, truncation and tampering. Nonce = salt(8) || counter(4).
public static class BackupCrypto
{
    public const string Extension = ".mbk";
    /// <summary>
    /// Compared byte for byte on read, so changing this value stops files written with the current
    /// value from opening.
    /// </summary>
    private static readonly byte[] Magic = "SOLRETOR-BKP\x01"u8.ToArray();
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// 1 &lt;&lt; 20 is 1,048,576 bytes. The value is also stored in the header, and decryption
    /// checks chunk sizes against the header's value, not this constant.
    /// </summary>
    private const int ChunkSize = 1 << 20;
    private const int TagSize = 16;

    public static async Task EncryptAsync(string plainPath, string encryptedPath, byte[] backupKey,
        string keyId, RecoveryWrap? recovery, CancellationToken ct)
    {
        // The 8 random prefix bytes are drawn fresh for each file and joined with the chunk
        // counter to form each nonce.
        var header = new EncryptedBackupHeader("solretor-backup-enc/v1", keyId, recovery,
            ChunkSize, Convert.ToBase64String(RandomNumberGenerator.GetBytes(8)));
        var headerBytes = JsonSerializer.SerializeToUtf8Bytes(header, Json);
        await using var input = File.OpenRead(plainPath);
        await using var output = File.Create(encryptedPath);
        await output.WriteAsync(Magic, ct);
        var length = new byte[4];
        BinaryPrimitives.WriteInt32BigEndian(length, headerBytes.Length);
        await output.WriteAsync(length, ct);
        await output.WriteAsync(headerBytes, ct);
        using var aes = new AesGcm(backupKey, TagSize);
        var prefix = Convert.FromBase64String(header.NoncePrefix);
        var plain = new byte[ChunkSize];
        var cipher = new byte[ChunkSize];
        var tag = new byte[TagSize];
        var index = 0u;
        // The loop reads one chunk ahead, because a chunk is known to be last only when the
        // following read returns nothing.
        var read = await ReadFullAsync(input, plain, ct);
        while (true)
        {
            // A new buffer is needed because plain is pointed at it below. Reusing one buffer
            // would overwrite the chunk still waiting to be encrypted.
            var next = new byte[ChunkSize];
            // A short read means end of input, so no further read is tried. A 2.5 MiB file gives
            // chunks of 1, 1 and 0.5 MiB, and the third is last. An empty file gives one
            // zero-length chunk that still has a tag.
            var nextRead = read == ChunkSize ? await ReadFullAsync(input, next, ct) : 0;
            var last = nextRead == 0;
            aes.Encrypt(Nonce(prefix, index), plain.AsSpan(0, read), cipher.AsSpan(0, read), tag, Aad(headerBytes, index, last));
            BinaryPrimitives.WriteInt32BigEndian(length, read);
            await output.WriteAsync(length, ct);
            await output.WriteAsync(cipher.AsMemory(0, read), ct);
            await output.WriteAsync(tag, ct);
            if (last) break;
            plain = next;
            read = nextRead;
            index++;
        }
    }

    public static async Task<EncryptedBackupHeader> ReadHeaderAsync(string path, CancellationToken ct)
    {
        await using var input = File.OpenRead(path);
        return (await ReadHeaderAsync(input, ct)).Header;
    }

    public static async Task DecryptAsync(string encryptedPath, string plainPath, Func<EncryptedBackupHeader, byte[]?> resolveKey, CancellationToken ct)
    {
        await using var input = File.OpenRead(encryptedPath);
        var (header, headerBytes) = await ReadHeaderAsync(input, ct);
        // A null key from the resolver means no key matches this header.
        var key = resolveKey(header) ?? throw new BackupFormatException("Este backup é de outra instalação. Para abri-lo, informe a chave de recuperação entregue na configuração do servidor.");
        using var aes = new AesGcm(key, TagSize);
        var prefix = Convert.FromBase64String(header.NoncePrefix);
        await using var output = File.Create(plainPath);
        var length = new byte[4];
        var tag = new byte[TagSize];
        var index = 0u;
        while (true)
        {
            if (await ReadFullAsync(input, length, ct) != 4) throw new BackupFormatException("Backup incompleto: o arquivo termina antes do último bloco.");
            var size = BinaryPrimitives.ReadInt32BigEndian(length);
            // The size comes from the file, so it is checked before it sizes any allocation.
            if (size < 0 || size > header.ChunkSize) throw new BackupFormatException("Backup corrompido.");
            var cipher = new byte[size];
            var plain = new byte[size];
            if (await ReadFullAsync(input, cipher, ct) != size || await ReadFullAsync(input, tag, ct) != TagSize)
                throw new BackupFormatException("Backup incompleto: o arquivo termina no meio de um bloco.");
            // Reaching end of stream sets the last flag. If bytes are appended, or the file is cut
            // at a chunk boundary, the flag differs from the one used at encryption and the tag
            // check fails.
            var last = input.Position == input.Length;
            try { aes.Decrypt(Nonce(prefix, index), cipher, tag, plain, Aad(headerBytes, index, last)); }
            catch (AuthenticationTagMismatchException)
            {
                // Chunk 0 is the first to use the key and header, so a failure there most likely
                // means the wrong key or an altered header.
                throw new BackupFormatException(index == 0 ? "A chave não abre este backup, ou o arquivo foi alterado." : "Backup corrompido ou alterado.");
            }
            // Chunks are written as each one verifies, so a failure on a later chunk leaves the
            // earlier plaintext in plainPath.
            await output.WriteAsync(plain, ct);
            if (last) break;
            index++;
        }
    }

    private static async Task<(EncryptedBackupHeader Header, byte[] HeaderBytes)> ReadHeaderAsync(Stream input, CancellationToken ct)
    {
        var magic = new byte[Magic.Length];
        if (await ReadFullAsync(input, magic, ct) != Magic.Length || !magic.AsSpan().SequenceEqual(Magic))
            throw new BackupFormatException("O arquivo não é um backup cifrado do Solretor.");
        var length = new byte[4];
        await ReadFullAsync(input, length, ct);
        var size = BinaryPrimitives.ReadInt32BigEndian(length);
        // The header length is kept between 1 byte and 64 KiB before any buffer is allocated.
        if (size is <= 0 or > 64 * 1024) throw new BackupFormatException("Cabeçalho de backup inválido.");
        var bytes = new byte[size];
        await ReadFullAsync(input, bytes, ct);
        var header = JsonSerializer.Deserialize<EncryptedBackupHeader>(bytes, Json);
        if (header is null || header.Format != "solretor-backup-enc/v1")
            throw new BackupFormatException("Formato de backup cifrado desconhecido.");
        return (header, bytes);
    }

    /// <summary>
    /// The prefix fills bytes 0 to 7 and the counter fills bytes 8 to 11 in big-endian order. For
    /// example, index 3 ends the nonce with 00 00 00 03.
    /// </summary>
    private static byte[] Nonce(byte[] prefix, uint index)
    {
        var nonce = new byte[12];
        prefix.CopyTo(nonce, 0);
        BinaryPrimitives.WriteUInt32BigEndian(nonce.AsSpan(8), index);
        return nonce;
    }

    /// <summary>
    /// The AAD is the header bytes, then the 4-byte index, then a flag byte. A 200-byte header
    /// gives a 205-byte AAD.
    /// </summary>
    private static byte[] Aad(byte[] header, uint index, bool last)
    {
        var aad = new byte[header.Length + 5];
        header.CopyTo(aad, 0);
        BinaryPrimitives.WriteUInt32BigEndian(aad.AsSpan(header.Length), index);
        aad[^1] = last ? (byte)1 : (byte)0;
        return aad;
    }

    /// <summary>
    /// ReadAsync may return fewer bytes than asked, so the loop keeps reading. The result is below
    /// the buffer length only at end of stream.
    /// </summary>
    private static async Task<int> ReadFullAsync(Stream input, byte[] buffer, CancellationToken ct)
    {
        var total = 0;
        while (total < buffer.Length)
        {
            var read = await input.ReadAsync(buffer.AsMemory(total), ct);
            if (read == 0) break;
            total += read;
        }
        return total;
    }
}
