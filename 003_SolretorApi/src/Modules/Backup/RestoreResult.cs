namespace Solretor.Api.Modules.Backup;

/// <summary>Outcome of a backup restore.</summary>
public sealed record RestoreResult(
    BackupManifest Manifest,
    string Database,
    string? PreviousDatabase,
    bool KeyAdopted);
