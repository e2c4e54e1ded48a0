/*
 * Immutable records that carry the details of one backup run and of one stored backup file in a
 * response.
 */
namespace Solretor.Contracts;

/// <summary>
/// A run's finish time, file, size, row count, copy target and error are nullable, so a run can be
/// reported without them.
/// </summary>
public sealed record BackupRunResponse(
    Guid Id,
    string Reason,
    DateTimeOffset StartedAt,
    DateTimeOffset? FinishedAt,
    string? FileName,
    long? SizeBytes,
    long? RowCount,
    string? CopiedTo,
    string? Error);

public sealed record BackupFileResponse(
    string Name,
    long SizeBytes,
    DateTimeOffset WrittenAt);
