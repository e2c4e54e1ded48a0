namespace Solretor.Licensing;

/// <summary>The outcome of <see cref="LicensePolicy.Evaluate"/>.</summary>
public sealed record LicenseEvaluation(
    LicenseState State,
    bool CanStartNewWork,
    string Message,
    DateTimeOffset? GraceEndsAt,
    bool HardwareChanged,
    IReadOnlyList<string> Warnings);

/// <summary>What the installation knows of itself when a license is evaluated.</summary>
public sealed record LicenseContext(
    Guid InstallationId,
    string Fingerprint,
    Guid? OrganizationId,
    DateTimeOffset? HardwareMismatchSince,
    DateTimeOffset? TrialStartedAt,
    bool DemoMode);

public sealed record LicensePolicyOptions(
    int ExpiringSoonDays = 15,
    int HardwareGraceDays = 30,
    int NotBeforeToleranceHours = 24,
    int TrialDays = 7);
