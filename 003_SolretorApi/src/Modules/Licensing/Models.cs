using Solretor.Api.Shared;

namespace Solretor.Api.Modules.Licensing;

/// <summary>
/// This installation's place in the world. A singleton: exactly one row.
/// </summary>
public sealed class Installation : IVersioned
{
    public Guid Id { get; set; }
    /// <summary>
    /// Always true, so a unique constraint on this column can hold the table to one row.
    /// </summary>
    public bool Singleton { get; set; } = true;
    public string Name { get; set; } = null!;
    public DateTimeOffset CreatedAt { get; set; }

    public string? Fingerprint { get; set; }
    public DateTimeOffset? HardwareMismatchSince { get; set; }
    /// <summary>
    /// Nullable until the first value is recorded.
    /// </summary>
    public DateTimeOffset? ClockHighWater { get; set; }

    /// <summary>The imported license file verbatim.</summary>
    public string? LicenseFile { get; set; }
    public Guid? LicenseId { get; set; }
    public DateTimeOffset? LicenseImportedAt { get; set; }
    public string? RenewalToken { get; set; }
    public DateTimeOffset? RenewalLastAttemptAt { get; set; }
    public DateTimeOffset? RenewalLastSuccessAt { get; set; }
    /// <summary>The last refresh failure.</summary>
    public string? RenewalLastError { get; set; }

    /// <summary>
    /// The installation's license mode; starts as LOCAL.
    /// </summary>
    public string Mode { get; set; } = "LOCAL";
    /// <summary>
    /// Concurrency token through IVersioned; concurrent writers to the single row must not silently
    /// overwrite each other.
    /// </summary>
    public long Version { get; set; }
}

public sealed class LicenseEvent
{
    public Guid Id { get; set; }
    /// <summary>
    /// Null when an event concerns no imported license.
    /// </summary>
    public Guid? LicenseId { get; set; }
    public string Kind { get; set; } = "";
    public string? State { get; set; }
    public string? Detail { get; set; }
    public Guid? ActorUserId { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
}
