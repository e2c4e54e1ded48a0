namespace Solretor.Api.Shared;

/// <summary>
/// The installation's data key sealed with a recovery key, which only the customer holds. It
/// travels in every encrypted backup header, so a backup can be opened on another machine with
/// the recovery key alone. Binary fields are base64.
/// </summary>
/// <param name="Kdf">How the recovery key is stretched into the sealing key: "pbkdf2-sha256".</param>
/// <param name="Iterations">PBKDF2 iteration count.</param>
/// <param name="Salt">PBKDF2 salt.</param>
/// <param name="Nonce">AES-GCM nonce of the sealed key.</param>
/// <param name="SealedKey">AES-GCM ciphertext of the data key followed by its 16-byte tag.</param>
public sealed record RecoveryWrap(string Kdf, int Iterations, string Salt, string Nonce, string SealedKey);
