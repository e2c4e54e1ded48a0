/*
 * Carries a verification result, with a factory for building failed outcomes.
 */
namespace Solretor.Licensing
{
    /// <summary>The outcome of verifying a license.</summary>
    public sealed record LicenseVerification(
        bool IsValid,
        LicensePayload? Payload,
        string? KeyId,
        string? Failure)
    {
        /// <summary>
        /// Builds an invalid result with a null payload, keeping the key id if one is given.
        /// </summary>
        public static LicenseVerification Fail(string reason, string? keyId = null) =>
            new(false, null, keyId, reason);
    }
}
