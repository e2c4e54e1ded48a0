using Solretor.Api.Shared;

namespace Solretor.Api.Modules.Backup;

/// <summary>
/// The readable head of an encrypted backup (<see cref="BackupCrypto"/>). It is authenticated with
/// every chunk, so none of it can be changed without breaking the file.
/// </summary>
/// <param name="Format">"solretor-backup-enc/v1".</param>
/// <param name="KeyId">The id of the data key whose backup key encrypted the file.</param>
/// <param name="Recovery">That data key sealed with the recovery key, when one had been issued.</param>
/// <param name="ChunkSize">The largest plaintext chunk, in bytes.</param>
/// <param name="NoncePrefix">The 8 random bytes (base64) that start every chunk's nonce.</param>
public sealed record EncryptedBackupHeader(
    string Format,
    string KeyId,
    RecoveryWrap? Recovery,
    int ChunkSize,
    string NoncePrefix);
