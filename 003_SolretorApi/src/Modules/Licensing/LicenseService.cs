using System.Diagnostics;
using System.Reflection;
using Solretor.Api.Hosting;
using Solretor.Api.Infrastructure;
using Solretor.Api.Modules.Tenancy;
using Solretor.Contracts;
using Solretor.Licensing;
using Solretor.ServiceDefaults;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;

namespace Solretor.Api.Modules.Licensing;

/// <summary>
/// Holds the current evaluation of this installation's license. There is
/// exactly one row in <c>installations</c> (enforced by the schema), so the
/// evaluation is global rather than per tenant: a Solretor installation
/// serves one acquirer.
/// </summary>
public sealed class LicenseService
{
    /// <summary>
    /// Serializes refresh and import so two evaluations never interleave their writes to the
    /// installation row or to the in-memory clock mark.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    /// <summary>
    /// Measures real elapsed time since the mark was last set; it is unaffected by changes to the
    /// wall clock, which is what lets it cap how far the mark advances.
    /// </summary>
    private readonly Stopwatch sinceLastMark = new();
    /// <summary>
    /// Null until the first evaluation in this process, so the first tick takes the observed mark
    /// without a stopwatch bound.
    /// </summary>
    private DateTimeOffset? lastPersistedMark;

    public LicenseService(IServiceScopeFactory scopes, InstallationIdentity identity,
        LicenseKeyRing keyRing, TimeProvider time, IOptions<SolretorOptions> options,
        ILogger<LicenseService> log)
    {
        this.scopes = scopes;
        this.identity = identity;
        this.keyRing = keyRing;
        this.time = time;
        this.options = options;
        this.log = log;
    }

    /// <summary>
    /// Drops any "+suffix" build metadata from the informational version, so "1.4.2+abc" reports as
    /// "1.4.2"; falls back to "0.0.0" when the attribute is absent.
    /// </summary>
    public static string ServerVersion { get; } =
        typeof(LicenseService).Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?
            .InformationalVersion.Split('+')[0] ?? "0.0.0";

    /// <summary>The latest evaluation. Read-only; safe on any request thread.</summary>
    public LicenseSnapshot Current => current;
    private readonly IServiceScopeFactory scopes;
    private readonly InstallationIdentity identity;
    private readonly LicenseKeyRing keyRing;
    private readonly TimeProvider time;
    private readonly IOptions<SolretorOptions> options;
    private readonly ILogger<LicenseService> log;
    /// <summary>
    /// Volatile so request threads see the whole replaced snapshot. EvaluatedAt of MinValue marks
    /// "never evaluated", which RefreshAsync uses to skip a state-change event on the first run.
    /// </summary>
    private volatile LicenseSnapshot current = new(
        new LicenseEvaluation(LicenseState.Missing, false,
            "Licença ainda não avaliada.", null, false, Array.Empty<string>()),
        null, false, null, DateTimeOffset.MinValue, null);

    /// <summary>Whether a module is legal in the current license.</summary>
    public bool Has(string module) =>
        LicenseModules.IsEnabled(current.Evaluation.State, current.Payload, module);

    /// <summary>
    /// Reads current once, so a concurrent refresh cannot mix two snapshots in this check.
    /// </summary>
    public bool IsTrial => current.Evaluation.State == LicenseState.Trial;

    /// <summary>
    /// Re-read and re-evaluate. Called at startup and on the monitor tick.
    /// Logs state changes in the audit trail.
    /// </summary>
    public async Task RefreshAsync(CancellationToken ct)
    {
        await gate.WaitAsync(ct);
        try
        {
            await using var scope = scopes.CreateAsyncScope();
            var db = scope.ServiceProvider.GetRequiredService<MesaDbContext>();
            var installation = await db.Installations.SingleAsync(ct);

            var previous = current;
            var next = await EvaluateAsync(db, installation, ct);
            current = next;

            // The first real evaluation moves away from the placeholder Missing state; comparing
            // EvaluatedAt against MinValue keeps that startup transition out of the audit trail.
            if (previous.Evaluation.State != next.Evaluation.State
                && previous.EvaluatedAt != DateTimeOffset.MinValue)
            {
                AddEvent(db, "STATE_CHANGED", next.Payload?.LicenseId,
                    next.Evaluation.State, next.Evaluation.Message);
                log.LogWarning("License state changed from {Previous} to {State}: {Message}",
                    previous.Evaluation.State, next.Evaluation.State, next.Evaluation.Message);
            }

            // Logged only on the transition into rollback, not on every tick while the clock stays
            // behind.
            if (next.ClockRollbackDetected && !previous.ClockRollbackDetected)
            {
                AddEvent(db, "CLOCK_ROLLBACK", next.Payload?.LicenseId, next.Evaluation.State,
                    $"Relógio do servidor abaixo da marca {next.HighWaterMark:O}");
                log.LogWarning("Server clock is behind the high-water mark {Mark}; licensing uses the mark",
                    next.HighWaterMark);
            }

            // A single save persists the mark, the hardware-mismatch date set during evaluation,
            // and any events together.
            await db.SaveChangesAsync(ct);
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Validate and store a license received offline or returned by the
    /// portal. The new snapshot replaces the old one in a single assignment.
    /// </summary>
    public async Task<LicenseSnapshot> ImportAsync(string content, Guid? actorUserId, CancellationToken ct)
    {
        await gate.WaitAsync(ct);
        try
        {
            await using var scope = scopes.CreateAsyncScope();
            var db = scope.ServiceProvider.GetRequiredService<MesaDbContext>();
            var installation = await db.Installations.SingleAsync(ct);

            // Verification runs inside the gate and before any write, so a refusal leaves the
            // stored license and the mark untouched.
            var verification = LicenseCodec.Verify(content, keyRing);

            // Refuse licenses that cannot be this installation's, before
            // storing anything. A bad file must never replace a good one.
            string? refusal = null;
            if (!verification.IsValid)
            {
                refusal = verification.Failure;
            }
            else if (verification.Payload!.Installation.Id != installation.Id)
            {
                refusal = $"a licença é de outra instalação (esta é {installation.Id})";
            }
            else
            {
                var organizationId = await SingleOrganizationAsync(db, ct);
                // When the organization count is not exactly one, owner is null and the
                // organization check is skipped, so an import can succeed before setup has created
                // the organization.
                if (organizationId is Guid owner && verification.Payload.Organization.Id != owner)
                {
                    refusal = "a licença é de outra organização";
                }
                else if (current.Payload is { } installed
                         && installed.LicenseId != verification.Payload.LicenseId
                         && verification.Payload.IssuedAt < installed.IssuedAt)
                {
                    refusal = "a licença é mais antiga que a instalada";
                }
            }

            if (refusal is not null)
            {
                AddEvent(db, "REJECTED", verification.Payload?.LicenseId, null, refusal, actorUserId);
                // The rejection is audited and saved before the throw, since the exception ends
                // the scope and would drop unsaved changes.
                await db.SaveChangesAsync(ct);
                log.LogWarning("License import rejected: {Reason}", refusal);
                throw new Solretor.ServiceDefaults.BusinessRuleException(
                    "license_invalid", "Licença recusada: " + refusal + ".");
            }

            var payload = verification.Payload!;
            var now = time.GetUtcNow();

            installation.LicenseFile = content;
            installation.LicenseId = payload.LicenseId;
            installation.LicenseImportedAt = now;

            // A mark more than a day past the new license's issue date is
            // reset to the later of now and that issue date.
            if (installation.ClockHighWater is { } previousMark
                && previousMark > payload.IssuedAt.AddDays(1))
            {
                installation.ClockHighWater = now > payload.IssuedAt ? now : payload.IssuedAt;
                lastPersistedMark = installation.ClockHighWater;
                sinceLastMark.Restart();
                AddEvent(db, "CLOCK_RESET", payload.LicenseId, null,
                    $"Marca de relógio {previousMark:O} redefinida pela emissão da licença", actorUserId);
            }

            AddEvent(db, "IMPORTED", payload.LicenseId, null,
                $"Plano {payload.Plan}, válida até {payload.ExpiresAt:yyyy-MM-dd}, chave {verification.KeyId}",
                actorUserId);

            // The snapshot is swapped before the save. If the save throws, memory already reflects
            // the new license while the database does not, until the next refresh.
            var evaluation = await EvaluateAsync(db, installation, ct);
            current = evaluation;
            await db.SaveChangesAsync(ct);

            log.LogInformation("License {LicenseId} imported; state {State}",
                payload.LicenseId, current.Evaluation.State);
            return current;
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// The request a new installation sends to the renewal portal, shaped so
    /// a copy-paste is what the acquirer submits there. Identifiers only, no
    /// personal data.
    /// </summary>
    public async Task<ActivationRequestResponse> ActivationRequestAsync(CancellationToken ct)
    {
        // Takes no gate: it only reads identifiers and never writes the mark.
        await using var scope = scopes.CreateAsyncScope();
        var db = scope.ServiceProvider.GetRequiredService<MesaDbContext>();
        // Takes the oldest organization, even though the evaluation requires exactly one; it
        // returns null fields when none exists yet.
        var organization = await db.Organizations.OrderBy(o => o.CreatedAt).FirstOrDefaultAsync(ct);

        return new ActivationRequestResponse(
            "solretor-activation-request/v1",
            identity.Id,
            identity.Fingerprint,
            organization?.Id,
            organization?.TradeName,
            time.GetUtcNow(),
            ServerVersion);
    }

    public LicenseStatusResponse Status()
    {
        // Reads current once so every field in the response comes from the same snapshot.
        var snapshot = current;
        var payload = snapshot.Payload;
        var evaluation = snapshot.Evaluation;

        return new LicenseStatusResponse(
            LicenseStateNames.ToWire(evaluation.State),
            evaluation.CanStartNewWork,
            evaluation.Message,
            identity.Id,
            payload?.LicenseId,
            payload?.Organization.Id,
            payload?.Organization.Name,
            payload?.Plan,
            payload?.Mode,
            payload?.Modules ?? Array.Empty<string>(),
            payload?.Limits.Units,
            payload?.Limits.DesktopTerminals,
            payload?.Limits.BrowserDevices,
            payload?.IssuedAt,
            payload?.ExpiresAt,
            evaluation.GraceEndsAt,
            payload?.RefreshAfter,
            snapshot.ClockRollbackDetected,
            evaluation.HardwareChanged,
            evaluation.Warnings,
            snapshot.Renewal?.Activated ?? false,
            snapshot.Renewal?.LastSuccessAt,
            snapshot.Renewal?.LastError);
    }

    private async Task<LicenseSnapshot> EvaluateAsync(MesaDbContext db, Installation installation,
        CancellationToken ct)
    {
        var license = installation.LicenseFile is null
            ? null
            : LicenseCodec.Verify(installation.LicenseFile, keyRing);
        // An invalid stored file yields a null payload but is still handed to the policy, which
        // decides the resulting state.
        var payload = license?.IsValid == true ? license.Payload! : null;

        var wallNow = time.GetUtcNow();
        // EffectiveNow is the time used for every expiry and grace check, so a rolled-back wall
        // clock cannot extend validity.
        var observation = ClockGuard.Observe(wallNow, installation.ClockHighWater, payload?.IssuedAt);

        // Within one server run the stopwatch bounds how far the mark moves
        // forward, so a spoofed clock cannot also unlock a grace period.
        var mark = lastPersistedMark is { } persisted
            ? ClockGuard.BoundedAdvance(persisted, observation.HighWaterMark, sinceLastMark.Elapsed)
            : observation.HighWaterMark;

        // Assigned only when the value differs, so EF Core does not mark an unchanged column as
        // modified.
        if (installation.ClockHighWater != mark)
        {
            installation.ClockHighWater = mark;
        }
        lastPersistedMark = mark;
        sinceLastMark.Restart();

        // A hardware difference is recorded on the first mismatching tick so
        // the grace period means "N days of drift", not "N days since the
        // binary changed".
        var fingerprint = payload?.Installation.Fingerprint;
        if (fingerprint is not null
            && !string.Equals(fingerprint, identity.Fingerprint, StringComparison.OrdinalIgnoreCase))
        {
            // Set only when null, so repeated mismatching ticks keep the first date. Any match, or
            // a license with no fingerprint, clears it, and a later mismatch starts a new grace
            // period.
            if (installation.HardwareMismatchSince is null)
            {
                installation.HardwareMismatchSince = observation.EffectiveNow;
                AddEvent(db, "HARDWARE_CHANGED", payload!.LicenseId, null,
                    "Impressão digital da máquina difere da licença");
            }
        }
        else
        {
            installation.HardwareMismatchSince = null;
        }

        var settings = options.Value.Licensing;
        var evaluation = LicensePolicy.Evaluate(
            license,
            new LicenseContext(
                installation.Id,
                identity.Fingerprint,
                await SingleOrganizationAsync(db, ct),
                installation.HardwareMismatchSince,
                identity.TrialStartedAt,
                DemoMode: options.Value.Demo),
            observation.EffectiveNow,
            observation.RollbackDetected,
            new LicensePolicyOptions(
                settings.ExpiringSoonDays,
                settings.HardwareGraceDays,
                24,
                settings.TrialDays));

        return new LicenseSnapshot(evaluation, payload, observation.RollbackDetected,
            mark, wallNow,
            new RenewalState(installation.RenewalToken is not null,
                installation.RenewalLastAttemptAt,
                installation.RenewalLastSuccessAt,
                installation.RenewalLastError));
    }

    // The evaluation must not throw on a fresh database before the wizard has
    // created the organization, so anything but exactly one row yields null
    // rather than an exception.
    private static async Task<Guid?> SingleOrganizationAsync(MesaDbContext db, CancellationToken ct)
    {
        // Take(2) is enough to tell zero, one, or more rows apart without loading the table.
        var ids = await db.Organizations.OrderBy(o => o.Id).Select(o => o.Id).Take(2)
            .ToListAsync(ct);
        return ids.Count == 1 ? ids[0] : null;
    }

    private void AddEvent(MesaDbContext db, string kind, Guid? licenseId,
        LicenseState? state, string? detail, Guid? actorUserId = null)
    {
        db.LicenseEvents.Add(new LicenseEvent
        {
            Id = Guid.CreateVersion7(),
            Kind = kind,
            LicenseId = licenseId,
            State = state is null ? null : LicenseStateNames.ToWire(state.Value),
            Detail = detail is { Length: > 1000 } ? detail[..1000] : detail,
            ActorUserId = actorUserId,
            CreatedAt = time.GetUtcNow()
        });
    }
}

/// <summary>Guards over the license evaluation used by the request pipeline.</summary>
public sealed class LicenseGate
{
    public LicenseGate(LicenseService license) => this.license = license;
    private readonly LicenseService license;

    /// <summary>
    /// Throws <see cref="BusinessRuleException"/> when the current state does
    /// not allow new work.
    /// </summary>
    public void EnsureCanStartNewWork()
    {
        var evaluation = license.Current.Evaluation;
        if (!evaluation.CanStartNewWork)
        {
            throw new BusinessRuleException("license_restricts_new_work", evaluation.Message);
        }
    }
}

/// <summary>
/// Module-level checks against the current license. An acquirer who lacks a
/// module must have its features refused on the server, not merely hidden in
/// the interface.
/// </summary>
public sealed class ModuleGate
{
    public ModuleGate(LicenseService license) => this.license = license;
    private readonly LicenseService license;

    /// <summary>True while this module is covered by the current license.</summary>
    public bool Has(string module) => license.Has(module);

    /// <summary>True when the current license state is trial.</summary>
    public bool IsTrial => license.IsTrial;

    /// <summary>
    /// The reason a feature of this module cannot be used, or null when it can.
    /// </summary>
    public string? Blocker(string module) =>
        license.Has(module)
            ? null
            : $"O módulo {LicenseModules.DisplayName(module)} não está na licença deste servidor. " +
              "Fale com a Zennotix para contratá-lo.";

    /// <summary>
    /// Throws <see cref="BusinessRuleException"/> when the module is not
    /// licensed.
    /// </summary>
    public void EnsureLicensed(string module)
    {
        if (Blocker(module) is { } reason)
        {
            throw new BusinessRuleException("module_not_licensed", reason);
        }
    }
}

/// <summary>
/// Re-evaluates the license on a timer so a renewal that becomes due (or an
/// expiry) is reflected without a restart.
/// </summary>
public sealed class LicenseMonitor : BackgroundService
{
    private readonly LicenseService license;
    private readonly IOptions<SolretorOptions> options;
    private readonly ILogger<LicenseMonitor> log;

    public LicenseMonitor(LicenseService license, IOptions<SolretorOptions> options,
        ILogger<LicenseMonitor> log)
    {
        this.license = license;
        this.options = options;
        this.log = log;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Floors the interval at 5 seconds; zero or negative settings would otherwise be invalid
        // for PeriodicTimer or would spin.
        var interval = TimeSpan.FromSeconds(
            Math.Max(5, options.Value.Licensing.RefreshIntervalSeconds));
        using var timer = new PeriodicTimer(interval);

        // The first refresh runs one interval after start, not immediately.
        while (await timer.WaitForNextTickAsync(stoppingToken))
        {
            try
            {
                await license.RefreshAsync(stoppingToken);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                log.LogWarning(ex, "License refresh failed; keeping the last evaluation");
            }
        }
    }
}
