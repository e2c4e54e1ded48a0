/*
 * Records reporting key and disk-encryption state, where DiskEncryption is a plain string whose
 * allowed values are the constants of DiskEncryptionStates.
 */
namespace Solretor.Contracts;

public sealed record SecurityStatusResponse(
    string DataKeyId,
    bool HasRecoveryKey,
    [property: WireValues(typeof(DiskEncryptionStates))] string DiskEncryption,
    string DiskEncryptionDetail,
    bool DiskEncryptionRequired);

/// <summary>
/// Wire values of <see cref="SecurityStatusResponse.DiskEncryption"/>.
/// </summary>
public static class DiskEncryptionStates
{
    public const string Encrypted = "ENCRYPTED";
    public const string NotEncrypted = "NOT_ENCRYPTED";
    public const string Unknown = "UNKNOWN";

    /// <summary>
    /// All gathers the three wire values in one array; being static readonly fixes the reference,
    /// but its elements can still be reassigned.
    /// </summary>
    public static readonly string[] All = [Encrypted, NotEncrypted, Unknown];
}

public sealed record RecoveryKeyResponse(string RecoveryKey, string DataKeyId);
