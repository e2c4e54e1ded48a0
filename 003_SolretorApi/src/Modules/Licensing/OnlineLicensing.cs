using System.Net;
using Solretor.Api.Hosting;
using Solretor.Api.Infrastructure;
using Solretor.Contracts;
using Solretor.Licensing;
using Solretor.ServiceDefaults;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;

namespace Solretor.Api.Modules.Licensing;

/// <summary>
/// The only place that talks to the license portal and writes the renewal state.
/// <para>
/// Renewal runs in the background: it starts a week ahead of the hard expiry (or at the
/// license's RefreshAfter) and a failure is recorded on the installation row.
/// </para>
/// <para>
/// The renewal token is kept on the installation row and is **never** part of the
/// license payload.
/// </para>
/// </summary>
public sealed class OnlineLicensing(
    IServiceScopeFactory scopes,
    LicenseService license,
    LicensePortalClient portal,
    TimeProvider time,
    IOptions<SolretorOptions> options,
    ILogger<OnlineLicensing> log)
{
    // Two cashiers pressing Renew at the same instant must not both hit the portal.
    readonly SemaphoreSlim gate = new(1, 1);

    /// <summary>
    /// Ativação online: troca o código pelo arquivo de licença no portal, guarda o
    /// token de renovação e importa o arquivo. Uma falha de rede é distinguida de um
    /// código recusado.
    /// </summary>
    public async Task ActivateAsync(string code, Guid? actorUserId, CancellationToken ct)
    {
        await gate.WaitAsync(ct);
        try
        {
            // The identification is built inside the gate, so two activations cannot race on it.
            var answer = await portal.ActivateAsync(code.Trim(), await ActivationRequestAsync(ct), ct);
            if (!answer.Reached)
            {
                throw new BusinessRuleException(
                    "license_portal_unreachable",
                    "Não foi possível falar com licencas.example. Verifique a internet deste servidor ou ative pelo arquivo.");
            }

            // Only a 200 carrying both the file and the token counts; any other reached answer is
            // a refusal with the portal's message.
            if (answer is not { Status: HttpStatusCode.OK, LicenseFile: { } file, InstallationToken: { } token })
            {
                throw new BusinessRuleException("license_activation_refused", "O portal recusou a ativação: " + answer.Message);
            }

            // The file is imported before the token is stored, so a rejected file leaves no token
            // and renewal stays off.
            await license.ImportAsync(file, actorUserId, ct);
            await RecordAsync(token, success: true, error: null, ct);
            log.LogInformation("Installation activated online");
        }
        finally
        {
            gate.Release();
        }

        // Runs after the gate is released; the refresh does not need to block another renewal.
        await license.RefreshAsync(ct);
    }

    /// <summary>
    /// One renewal round. Returns <c>true</c> only when the round completed without error.
    /// Without <c>force</c> it returns <c>false</c> when there is no installation token or
    /// the renewal is not due yet; with <c>force</c> a missing token or a failed round is
    /// thrown to the caller. Every attempt is recorded on the installation row.
    /// </summary>
    public async Task<bool> RenewAsync(bool force, CancellationToken ct)
    {
        await gate.WaitAsync(ct);
        string? error;
        try
        {
            // The token, last attempt and last error are read inside the gate, so a second round
            // sees the first round's record.
            var (token, lastAttempt, lastError) = await TokenAsync(ct);
            if (token is null)
            {
                if (force)
                {
                    throw new BusinessRuleException("license_not_activated_online", "Este servidor não foi ativado pela internet. Ative com um código de licencas.example ou importe o arquivo.");
                }

                return false;
            }

            if (!force && !Due(lastAttempt, lastError))
            {
                return false;
            }

            var answer = await portal.RenewAsync(token, await ActivationRequestAsync(ct), ct);
            // A null error means success; any text is both recorded and, under force, thrown after
            // the refresh.
            error = answer.Status switch
            {
                HttpStatusCode.OK when answer.LicenseFile is { } file => await ImportAsync(file, ct),

                // 204: the current license is still good - nothing to import
                HttpStatusCode.NoContent => null,

                // Both mean the portal no longer recognizes this token. The answer stays
                // false, but an administrator who asked for the renewal is told why.
                HttpStatusCode.Unauthorized or HttpStatusCode.Gone => answer.Message,

                null => answer.Message,

                _ => answer.Message ?? $"O portal respondeu {(int?)answer.Status}.",
            };

            // On 401 or 410 the token is cleared, so later rounds return false at the null-token
            // check until an online activation.
            await RecordAsync(answer.Status is HttpStatusCode.Unauthorized or HttpStatusCode.Gone ? null : token, error is null, error, ct);
            if (error is not null)
            {
                log.LogWarning("License renewal did not complete: {Reason}", error);
            }
        }
        finally
        {
            gate.Release();
        }

        // A refused license is still a license: the current state is refreshed either way.
        await license.RefreshAsync(ct);

        // Thrown only after the gate is released and the state refreshed, so the failure is
        // already recorded.
        if (force && error is not null)
        {
            throw new BusinessRuleException("license_renewal_failed", "Renovação não concluída: " + error);
        }

        return error is null;
    }

    /// <summary>
    /// The renewal anchor has been reached (always, when there is no license able to
    /// start new work) and the quiet period since the last attempt has passed. A license
    /// without RefreshAfter is renewed a week ahead of its hard expiry.
    /// </summary>
    bool Due(DateTimeOffset? lastAttempt, string? lastError)
    {
        var now = time.GetUtcNow();
        var payload = license.Current.Payload;
        // Without a usable payload the anchor check is skipped and only the quiet period applies.
        if (payload is not null && license.Current.Evaluation.CanStartNewWork)
        {
            // Example: ExpiresAt on the 30th with no RefreshAfter gives an anchor on the 23rd.
            var anchor = payload.RefreshAfter ?? payload.ExpiresAt.AddDays(-7);
            if (now < anchor)
            {
                return false;
            }
        }

        var opts = options.Value.Licensing;
        // After success the wait is RenewalQuietHours (at least 0); after an error it is
        // RenewalRetryMinutes (at least 1), so failures retry sooner.
        var quiet = lastError is null ? TimeSpan.FromHours(Math.Max(0, opts.RenewalQuietHours)) : TimeSpan.FromMinutes(Math.Max(1, opts.RenewalRetryMinutes));
        return lastAttempt is null || now - lastAttempt >= quiet;
    }

    async Task<string?> ImportAsync(string file, CancellationToken ct)
    {
        try
        {
            await license.ImportAsync(file, null, ct);
            return null;
        }
        catch (BusinessRuleException failure)
        {
            // Only a rejected file becomes an error string; other exceptions escape to the caller.
            return failure.Message;
        }
    }

    async Task<string> ActivationRequestAsync(CancellationToken ct)
    {
        var request = await license.ActivationRequestAsync(ct);
        return LicenseCodec.Serialize(new ActivationRequest(
            request.Format, request.InstallationId, request.Fingerprint, request.OrganizationId,
            request.OrganizationName, request.GeneratedAt, request.ServerVersion));
    }

    /// <summary>The stored renewal token, or <c>null</c> when the installation was not activated online.</summary>
    public async Task<string?> InstallationTokenAsync(CancellationToken ct) => (await TokenAsync(ct)).Token;

    async Task<(string? Token, DateTimeOffset? LastAttempt, string? LastError)> TokenAsync(CancellationToken ct)
    {
        await using var scope = scopes.CreateAsyncScope();
        var database = scope.ServiceProvider.GetRequiredService<MesaDbContext>();
        // SingleAsync assumes exactly one installation row and throws on zero or several.
        var row = await database.Installations.AsNoTracking()
            .Select(i => new { i.RenewalToken, i.RenewalLastAttemptAt, i.RenewalLastError })
            .SingleAsync(ct);
        return (row.RenewalToken, row.RenewalLastAttemptAt, row.RenewalLastError);
    }

    // Written straight to the row, outside any change tracker. The error is capped at 500 characters.
    async Task RecordAsync(string? token, bool success, string? error, CancellationToken ct)
    {
        var now = time.GetUtcNow();
        await using var scope = scopes.CreateAsyncScope();
        var database = scope.ServiceProvider.GetRequiredService<MesaDbContext>();

        // Every call overwrites the token and attempt time; the success time only moves forward
        // when success is true.
        await database.Installations.ExecuteUpdateAsync(i => i
            .SetProperty(x => x.RenewalToken, token)
            .SetProperty(x => x.RenewalLastAttemptAt, now)
            .SetProperty(x => x.RenewalLastSuccessAt, x => success ? now : x.RenewalLastSuccessAt)
            .SetProperty(x => x.RenewalLastError, error is { Length: > 500 } tooLong ? tooLong[..500] : error),
            ct);
    }
}
