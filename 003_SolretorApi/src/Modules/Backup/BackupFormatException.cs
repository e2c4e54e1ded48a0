namespace Solretor.Api.Modules.Backup;

/// <summary>
/// A backup file that cannot be used: not a backup, damaged, altered, or closed to the key at
/// hand. The message is meant for the operator.
/// </summary>
public sealed class BackupFormatException(string message) : Exception(message);
