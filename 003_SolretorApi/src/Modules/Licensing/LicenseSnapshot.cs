using Solretor.Licensing;

namespace Solretor.Api.Modules.Licensing;

/// <summary>
/// One evaluation of the installation's license, replaced as a whole by
/// <see cref="LicenseService"/> so a reader never sees half of two evaluations.
/// </summary>
/// <param name="Evaluation">The policy's verdict.</param>
/// <param name="Payload">The verified license, or null when none is installed or it did not verify.</param>
/// <param name="ClockRollbackDetected">The wall clock was behind the high-water mark.</param>
/// <param name="HighWaterMark">The clock mark the evaluation used; null before the first one.</param>
/// <param name="EvaluatedAt">Wall time of the evaluation; MinValue for the placeholder at start-up.</param>
/// <param name="Renewal">The online renewal state read with it; null before the first evaluation.</param>
public sealed record LicenseSnapshot(
    LicenseEvaluation Evaluation,
    LicensePayload? Payload,
    bool ClockRollbackDetected,
    DateTimeOffset? HighWaterMark,
    DateTimeOffset EvaluatedAt,
    RenewalState? Renewal);

/// <summary>The online renewal bookkeeping kept on the installation row.</summary>
/// <param name="Activated">An installation token is held, so renewal can run.</param>
public sealed record RenewalState(
    bool Activated,
    DateTimeOffset? LastAttemptAt,
    DateTimeOffset? LastSuccessAt,
    string? LastError);
