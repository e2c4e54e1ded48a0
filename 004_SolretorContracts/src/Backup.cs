/*
 * Immutable records carrying backup status, in which the top-level status nests per-file and
 * per-run lists, while the remote-upload and last-check details are optional and default to null.
 */
namespace Solretor.Contracts;

public sealed record BackupStatusResponse(
    bool Enabled,
    DateTimeOffset? LastSuccessAt,
    string Directory,
    string CopyTo,
    IReadOnlyList<BackupFileResponse> Files,
    IReadOnlyList<BackupRunResponse> Runs,
    RemoteBackupStatus? Remote = null,
    BackupCheckResponse? LastCheck = null);

/// <summary>
/// Pending is nullable, so an unknown count stays distinct from zero.
/// </summary>
public sealed record RemoteBackupStatus(
    bool Configured,
    string Destination,
    DateTimeOffset? LastUploadAt,
    DateTimeOffset? LastAttemptAt,
    int? Pending,
    string LastError);

public sealed record BackupCheckResponse(
    DateTimeOffset CheckedAt,
    string FileName,
    bool Succeeded,
    long? RowCount,
    int? Seconds,
    string Error);
