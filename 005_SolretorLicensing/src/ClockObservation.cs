using System;

namespace Solretor.Licensing;

/// <summary>Stateless view of a monotonic clock.</summary>
/// <param name="EffectiveNow">
/// The wall clock clamped to the high-water mark (UTC).
/// </param>
/// <param name="RollbackDetected">
/// True when the wall clock is behind the high-water mark.
/// </param>
/// <param name="HighWaterMark">The latest wall time ever observed (UTC).</param>
public sealed record ClockObservation(
    DateTimeOffset EffectiveNow,
    bool RollbackDetected,
    DateTimeOffset HighWaterMark);
