using Solretor.Api.Modules.Updates;
using Solretor.Licensing;

namespace Solretor.Api.Hosting;

/// <summary>
/// Owns the server's lifetime: starts it, waits for <see cref="Supervision.ReadyMarker"/>, and decides what an
/// exit means (Fase 15). It does not migrate the database, write the backup or touch <c>Program.cs</c> — those
/// belong to the child, so a supervisor that crashes cannot leave a database half-migrated.
/// </summary>
public sealed class Supervisor(SupervisorSettings settings, ILogger log)
{
    /// <summary>
    /// How many times the same update is started before it is abandoned. Confirming the start here also
    /// confirms it for the updater, so this bound is how many tries an update gets in the trial phase.
    /// </summary>
    const int MaxAttempts = 2;

    /// <summary>
    /// The state file lives in the data directory, not in a version's folder, so it outlives any
    /// version that is rolled back or removed.
    /// </summary>
    readonly UpdateStateStore store = new(settings.DataDirectory);

    InstalledVersion Bundled => new(settings.BundledVersion, null);

    /// <summary>
    /// A null directory means the bundled version, which runs from the supervisor's own install
    /// root.
    /// </summary>
    public string RootOf(InstalledVersion version) => version.Directory ?? settings.BundledRoot;

    public async Task RunAsync(CancellationToken ct)
    {
        var failures = 0;
        while (!ct.IsCancellationRequested)
        {
            // Normalized on every pass, so a version deleted while the child ran is dropped before
            // the next start picks it.
            var state = Normalize(store.Load());
            var trial = state.Pending;
            // Attempts has already reached the limit, so rollback happens without a further start,
            // even when the supervisor itself restarted mid-trial.
            if (trial is not null && trial.Attempts >= MaxAttempts)
            {
                await RollbackAsync(trial, $"não confirmou o início em {MaxAttempts} tentativas", ct);
                continue;
            }
            // The attempt is counted and saved before the child starts, so a supervisor crash
            // during the start still uses up one of the MaxAttempts tries.
            if (trial is not null) store.Save(state with { Pending = trial with { Attempts = trial.Attempts + 1 } });
            // A pending update wins over the current version, and with neither the bundled version
            // is started.
            var target = trial?.Target ?? state.Current ?? Bundled;

            log.LogInformation("Starting server {Version} from {Directory}{Trial}",
                target.Version, RootOf(target), trial is null ? "" : " (update being tried)");
            using var child = ChildProcess.Start(
                Supervision.Executable(RootOf(target)), settings.ChildArguments, settings.DataDirectory, log);
            var started = DateTimeOffset.UtcNow;
            var outcome = await child.WaitReadyAsync(settings.ReadyTimeout, ct);
            // Shutdown was requested while the child was still starting; no failure is recorded
            // and no rollback happens.
            if (outcome == ChildOutcome.Stopping)
            {
                await child.StopAsync(settings.StopTimeout);
                break;
            }
            if (trial is not null)
            {
                if (outcome != ChildOutcome.Ready)
                {
                    // The child is stopped before the restore so that it cannot hold the database
                    // while the previous version restores the backup.
                    await child.StopAsync(settings.StopTimeout);
                    await RollbackAsync(trial, outcome == ChildOutcome.TimedOut
                        ? $"não ficou pronta em {settings.ReadyTimeout.TotalMinutes:0} min"
                        : $"parou ao iniciar (código {child.ExitCode})", ct);
                    continue;
                }
                // Saving a state with no pending update is the confirmation: the next pass starts
                // trial.Target as the current version with From kept as the previous one.
                store.Save(new UpdateState(trial.Target, trial.From, null,
                    new UpdateResult(DateTimeOffset.UtcNow, trial.Target.Version, true,
                        $"Atualizado de {trial.From.Version} para {trial.Target.Version}.")));
                log.LogInformation("Update to {Version} confirmed", trial.Target.Version);
            }
            else if (outcome != ChildOutcome.Ready)
            {
                // Only failures outside a trial count toward the backoff; a failed trial rolls
                // back at once without waiting.
                failures++;
                // A child that never becomes ready is restarted: the first start of a freshly built
                // binary on a machine the developer does not control is still an ordinary start.
                await child.StopAsync(settings.StopTimeout);
                await BackoffAsync(failures, ct);
                continue;
            }

            var exit = await child.WaitExitAsync(ct);
            if (exit is null)
            {
                await child.StopAsync(settings.StopTimeout);
                break;
            }
            if (exit == Supervision.RestartExitCode)
            {
                // An exit code of 75 is a requested restart, for example onto a staged update, so
                // it resets the backoff and restarts immediately.
                failures = 0;
                continue;
            }
            // A run longer than 10 minutes resets the count to 1, so a crash after long uptime
            // waits 2 s rather than the accumulated delay.
            failures = DateTimeOffset.UtcNow - started > TimeSpan.FromMinutes(10) ? 1 : failures + 1;
            log.LogWarning("Server exited with code {Code}; restarting", exit);
            await BackoffAsync(failures, ct);
        }
    }

    /// <summary>
    /// Drops state the disk disagrees with: a version that has gone or a pending update whose release is not
    /// there. Half a copy that never got down classifies as an ordinary start failure, also when the update
    /// program dies mid-way — the supervisor never touches a folder itself.
    /// </summary>
    UpdateState Normalize(UpdateState state)
    {
        var original = state;
        var current = state.Current;
        // A current version older than the bundled one is dropped, so the bundled version is run
        // instead.
        if (current?.Directory is not null &&
            (!File.Exists(Supervision.Executable(current.Directory)) ||
             ReleaseVersions.Compare(settings.BundledVersion, current.Version) > 0))
        {
            // Either the version was removed from under the supervisor, or an old supervisor put back the
            // one the running installer has replaced.
            state = state with { Current = null };
        }
        var pending = state.Pending;
        if (pending is not null && !File.Exists(Supervision.Executable(RootOf(pending.Target))))
            state = state with
            {
                Pending = null,
                LastResult = new UpdateResult(DateTimeOffset.UtcNow, pending.Target.Version, false,
                    "A versão preparada não está mais no disco."),
            };
        // Records equality compares by value, so the file is only rewritten when something was
        // actually dropped.
        if (state != original) store.Save(state);
        return state;
    }

    /// <summary>
    /// Puts the database back to the backup taken before the failed release ran its migrations — the bundled
    /// version knows how to restore any backup of the family — and settles the state on the version that
    /// still works.
    /// </summary>
    async Task RollbackAsync(PendingUpdate trial, string reason, CancellationToken ct)
    {
        log.LogError("Update to {Version} failed ({Reason}); rolling back to {Previous}",
            trial.Target.Version, reason, trial.From.Version);
        var message = $"A versão {trial.Target.Version} {reason}; o servidor voltou para a {trial.From.Version}";
        // The restore runs with the previous version's binary, because the failed release is the
        // one that may have migrated the schema.
        var exit = await RunToEndAsync(Supervision.Executable(RootOf(trial.From)),
            ["admin", "restore", "--file", trial.BackupFile, "--yes"], TimeSpan.FromMinutes(60), ct);
        message += exit == 0
            ? " e o banco voltou ao backup de antes da atualização."
            : $", mas a restauração do backup {Path.GetFileName(trial.BackupFile)} falhou (código {exit}). Chame o suporte.";
        // The state is reloaded rather than reusing the trial's snapshot, and only Pending and
        // LastResult change, so Current stays on the version that still works.
        var now = store.Load();
        store.Save(now with { Pending = null, LastResult = new UpdateResult(DateTimeOffset.UtcNow, trial.Target.Version, false, message) });
    }

    /// <summary>Runs an operation the server does to itself and waits for it, within <paramref name="timeout"/>.</summary>
    async Task<int> RunToEndAsync(
        string executable, IReadOnlyList<string> arguments, TimeSpan timeout, CancellationToken ct)
    {
        // supervised is false because this is a one-off admin command, not the supervised
        // server.
        using var child = ChildProcess.Start(executable, arguments, settings.DataDirectory, log, supervised: false);
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
        limit.CancelAfter(timeout);
        var exit = await child.WaitExitAsync(limit.Token);
        if (exit is null)
        {
            // On timeout or cancellation the child is stopped with no grace period, and -1 stands
            // for "no exit code".
            await child.StopAsync(TimeSpan.Zero);
            return -1;
        }
        return exit.Value;
    }

    /// <summary>
    /// Waits before a restart, as the Windows service does for its own supervision — and, on Unix, because a
    /// child without the service runtime exits fast and would otherwise be restarted in a hot loop.
    /// </summary>
    static Task BackoffAsync(int failures, CancellationToken ct) =>
        // ContinueWith consumes the early cancellation — there is nothing to do about an exception after ct
        // has fired.
        Task.Delay(TimeSpan.FromSeconds(Math.Min(60, Math.Pow(2, Math.Min(failures, 6)))), ct)
            .ContinueWith(_ => { }, TaskScheduler.Default);
}
