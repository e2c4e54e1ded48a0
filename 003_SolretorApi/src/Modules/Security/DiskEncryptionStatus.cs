namespace Solretor.Api.Modules.Security;

/// <summary>
/// Snapshot of the disk-encryption state, with a human-readable detail.
/// </summary>
public sealed record DiskEncryptionStatus(string State, string Detail);
