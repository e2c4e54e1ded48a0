using System;
using System.Collections.Generic;

namespace Solretor.Contracts;

/// <summary>
/// Read-only view of the self-update state the Updater service owns.
/// </summary>
/// <param name="RunningVersion">Version of the currently executing binaries.</param>
/// <param name="Rid">Runtime identifier this instance expects of update packages.</param>
/// <param name="Supervised">Whether the updater supervisor is active (applies and rollbacks possible).</param>
/// <param name="Staged">Verified update packages staged and ready to apply.</param>
/// <param name="Pending">The update currently being applied, if any.</param>
/// <param name="LastResult">Outcome of the most recent apply/rollback attempt, if any.</param>
/// <param name="Desktop">
/// The desktop installer shipped beside the backend, or <c>null</c> when this instance cannot ship
/// one.
/// </param>
/// <param name="Online">
/// Most recent check against the configured update release channel, or <c>null</c> when the
/// channel is disabled. Observability only: it never changes what is staged or applied.
/// </param>
public sealed record UpdateStatusResponse(
    string RunningVersion,
    string Rid,
    bool Supervised,
    IReadOnlyList<StagedUpdateResponse> Staged,
    StagedUpdateResponse? Pending,
    UpdateResultResponse? LastResult,
    DesktopReleaseResponse? Desktop,
    UpdateCheckResponse? Online = null);

/// <summary>The latest attempt to reach the configured update release channel.</summary>
/// <param name="Enabled">Whether the release channel is configured at all.</param>
/// <param name="CheckedAt">When the most recent attempt finished, if any ran yet.</param>
/// <param name="LatestVersion">
/// Newest semver published on the channel, or <c>null</c> when the channel could not be read.
/// Staging state is the source of truth: an entry in
/// <see cref="UpdateStatusResponse.Staged"/> is what actually decides an update is ready.
/// </param>
/// <param name="Error">Why the last attempt failed, or <c>null</c> when it succeeded.</param>
public sealed record UpdateCheckResponse(bool Enabled, DateTimeOffset? CheckedAt, string? LatestVersion, string? Error);

/// <summary>A staged (downloaded and signature-verified) update package.</summary>
/// <param name="Version">Semver version the package carries.</param>
/// <param name="CreatedAt">When the package was staged on this host.</param>
/// <param name="SizeBytes">Package size in bytes.</param>
public sealed record StagedUpdateResponse(string Version, DateTimeOffset CreatedAt, long SizeBytes);

/// <summary>The outcome of an apply or rollback attempt.</summary>
/// <param name="At">When the result was recorded.</param>
/// <param name="Version">Version the attempt concerned.</param>
/// <param name="Succeeded">Whether the attempt succeeded.</param>
/// <param name="Message">Human-readable summary.</param>
public sealed record UpdateResultResponse(DateTimeOffset At, string Version, bool Succeeded, string Message);

/// <summary>The desktop installer this instance ships for download.</summary>
/// <param name="Version">Semver version the bundle carries.</param>
/// <param name="Rid">Runtime identifier of the target the bundle was built for.</param>
/// <param name="Path">
/// Path relative to the server's updates directory.
/// </param>
/// <param name="Sha256">Hex SHA-256 of the bundle bytes.</param>
/// <param name="SizeBytes">Size of the bundle file in bytes.</param>
/// <param name="Manifest">Manifest JSON signed by <paramref name="Signature"/>.</param>
/// <param name="Signature">
/// Signature over <paramref name="Manifest"/>.
/// </param>
public sealed record DesktopReleaseResponse(
    string Version,
    string Rid,
    string Path,
    string Sha256,
    long SizeBytes,
    string Manifest,
    string Signature);
