/*
 * Works out and stores this server's installation record at startup. EnsureAsync computes a
 * machine fingerprint, loads the single Installation row or creates one, brings it in line with
 * configuration and saves it. It then copies Id, Name and Mode onto this object. Before that, the
 * properties keep their constructor defaults. TrialStartedAt is resolved last and can fall before
 * the row's creation time.
 */
using Solretor.Api.Hosting;
using Solretor.Api.Infrastructure;
using Solretor.Licensing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;

namespace Solretor.Api.Modules.Licensing;

/// <summary>
/// Lernt, wer dieser Server ist, beim Start.
///
/// Der Mode kommt aus der Konfiguration, nicht vom Benutzer. Steht in der Datenbank ein
/// anderer Mode, wird er mit einer Warnung auf den konfigurierten umgestellt.
/// </summary>
public sealed class InstallationIdentity
{
    private readonly IServiceScopeFactory _scopes;
    private readonly ServerPaths _paths;
    private readonly IOptions<SolretorOptions> _options;
    private readonly TimeProvider _time;
    private readonly ILogger<InstallationIdentity> _log;

    public InstallationIdentity(IServiceScopeFactory scopes, ServerPaths paths,
        IOptions<SolretorOptions> options, TimeProvider time, ILogger<InstallationIdentity> log)
    {
        _scopes = scopes; _paths = paths; _options = options; _time = time; _log = log;
        // StartedAt is read from the system clock here, not from the injected TimeProvider, and
        // never changes afterwards.
        Mode = "LOCAL"; Fingerprint = ""; StartedAt = DateTimeOffset.UtcNow;
    }

    public Guid Id { get; private set; }
    public string Name { get; private set; }
    public string Mode { get; private set; }
    public string Fingerprint { get; private set; }
    public DateTimeOffset StartedAt { get; }
    public DateTimeOffset TrialStartedAt { get; private set; }

    public async Task EnsureAsync(CancellationToken ct)
    {
        Fingerprint = MachineFingerprint.Compute(_paths.DataDirectory);

        // The context comes from a scope created here and disposed when the method returns, so the
        // tracked Installation lives only for this call.
        await using var scope = _scopes.CreateAsyncScope();
        var db = scope.ServiceProvider.GetRequiredService<MesaDbContext>();

        // Trimming and upper-casing make " local " match a stored "LOCAL", so that case logs no
        // warning.
        var configuredMode = _options.Value.Mode.Trim().ToUpperInvariant();
        // Throws if more than one row exists. Zero rows yield null and take the create branch.
        var installation = await db.Installations.SingleOrDefaultAsync(ct);

        if (installation is null)
        {
            installation = new Installation
            {
                Id          = Guid.NewGuid(),
                Name        = _options.Value.InstallationName ?? Environment.MachineName,
                Mode        = configuredMode,
                CreatedAt   = _time.GetUtcNow(),
                Fingerprint = Fingerprint
            };
            db.Installations.Add(installation);
            _log.LogInformation("New installation {InstallationId} created ({Mode})",
                installation.Id, installation.Mode);
        }
        else
        {
            if (installation.Mode != configuredMode)
            {
                _log.LogWarning("Installation mode changed from {Previous} to {Mode} by configuration",
                    installation.Mode, configuredMode);
                installation.Mode = configuredMode;
            }
            // A null configured name leaves the stored name unchanged.
            if (_options.Value.InstallationName is { } name && installation.Name != name)
            {
                installation.Name = name;
            }
            // A stored fingerprint is kept even if the machine's differs. Only a null value is
            // filled in.
            installation.Fingerprint ??= Fingerprint;
        }

        // If saving throws, the properties below stay at their defaults.
        await db.SaveChangesAsync(ct);

        Id   = installation.Id;
        Name = installation.Name;
        Mode = installation.Mode;

        // Der Zeitraum zählt ab dem frühesten bekannten Datum, nicht nur ab dem Anlegen der
        // Installation.
        TrialStartedAt = TrialMark.Resolve(_paths.DataDirectory, installation.CreatedAt, _time.GetUtcNow(), null);
        if (TrialStartedAt != installation.CreatedAt)
        {
            _log.LogInformation("Trial counts from {TrialStartedAt}, earlier than this installation's {CreatedAt}",
                TrialStartedAt, installation.CreatedAt);
        }
    }
}
