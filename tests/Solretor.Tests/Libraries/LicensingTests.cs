/*
 * Drives LicensePolicy.Evaluate, LicenseCodec.Verify and ClockGuard through fixed cases and
 * asserts the resulting state and whether new work may start. Contexts come from Context or from a
 * record built in the test and varied with with-expressions. Verified payloads are built by hand,
 * not signed.
 */
using Solretor.Licensing;

namespace Solretor.Tests.Libraries;

public class LicensingTests
{
    /// <summary>
    /// A fixed instant keeps every day offset in these cases deterministic.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2026, 12, 13, 12, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Each call gets a fresh installation id; only the trial start and the demo flag vary.
    /// </summary>
    private static LicenseContext Context(DateTimeOffset? trialStartedAt, bool demo = false) =>
        new(Guid.NewGuid(), "abc", null, null, trialStartedAt, demo);

    [Fact]
    public void An_installation_without_its_trial_mark_is_unlicensed()
    {
        // With no verification and no trial start, nothing marks the installation, so it is
        // Unlicensed.
        var unmarked = LicensePolicy.Evaluate(null, Context(null), Now, false);
        Assert.Equal(LicenseState.Unlicensed, unmarked.State);
        Assert.False(unmarked.CanStartNewWork);
    }

    [Fact]
    public void A_made_up_or_tampered_file_is_blocked_and_never_falls_back_to_trial()
    {
        using var keys = new LicenseKeyRing();
        using var someone = System.Security.Cryptography.ECDsa.Create(System.Security.Cryptography.ECCurve.NamedCurves.nistP256);
        keys.Add("k1", someone.ExportSubjectPublicKeyInfoPem());

        var payload = Convert.ToBase64String("{\"lejVersion\":1}"u8.ToArray());
        var madeUp = $"{{\"format\":\"solretor-license/v1\",\"keyId\":\"k1\",\"payload\":\"{payload}\",\"signature\":\"{Convert.ToBase64String(new byte[64])}\"}}";

        // The three inputs are unparseable text, an envelope with a made-up payload and signature,
        // and the same envelope naming a key id the ring lacks. Each must fail verification and
        // evaluate as Blocked, even though the trial has just started.
        foreach (var content in new[] { "não é json", madeUp, madeUp.Replace("\"k1\"", "\"k2\"") })
        {
            var verification = LicenseCodec.Verify(content, keys);
            Assert.False(verification.IsValid);
            var evaluation = LicensePolicy.Evaluate(verification, Context(Now), Now, false);
            Assert.Equal(LicenseState.Blocked, evaluation.State);
            Assert.False(evaluation.CanStartNewWork);
        }
    }

    [Fact]
    public void A_clock_turned_back_is_evaluated_at_the_high_water_mark()
    {
        // A clock reading 30 days behind the recorded mark is flagged, and evaluation uses the
        // mark instead.
        var observed = ClockGuard.Observe(Now.AddDays(-30), Now, null);
        Assert.True(observed.RollbackDetected);
        Assert.Equal(Now, observed.EffectiveNow);

        // A three-day forward jump moves the mark by at most the one-minute step, and a backward
        // reading leaves it unchanged.
        Assert.Equal(Now.AddMinutes(1), ClockGuard.BoundedAdvance(Now, Now.AddDays(3), TimeSpan.FromMinutes(1)));
        Assert.Equal(Now, ClockGuard.BoundedAdvance(Now, Now.AddDays(-3), TimeSpan.FromMinutes(1)));
    }

    [Fact]
    public void A_license_runs_from_valid_through_expiring_and_grace_to_restricted()
    {
        var installation = Guid.NewGuid();
        var context = new LicenseContext(installation, "abc", null, null, null, false);
        LicenseVerification Verified(DateTimeOffset expires, string? fingerprint = null) => new(true,
            new LicensePayload(1, Guid.NewGuid(), Now.AddDays(-100), Now.AddDays(-100), expires, 15, null,
                new LicensedOrganization(Guid.NewGuid(), "Restaurante", null),
                new LicensedInstallation(installation, fingerprint), "LOCAL", "basic", LicenseModules.Core,
                new LicenseLimits()), "k1", null);

        // Expiry 60 days out is Valid and 10 days out is ExpiringSoon. Ten days past expiry is
        // Grace and 16 days past is Restricted, which straddles the 15 that the payload carries.
        Assert.Equal(LicenseState.Valid, LicensePolicy.Evaluate(Verified(Now.AddDays(60)), context, Now, false).State);
        Assert.Equal(LicenseState.ExpiringSoon, LicensePolicy.Evaluate(Verified(Now.AddDays(10)), context, Now, false).State);
        var grace = LicensePolicy.Evaluate(Verified(Now.AddDays(-10)), context, Now, false);
        Assert.Equal(LicenseState.Grace, grace.State);
        Assert.True(grace.CanStartNewWork);
        var restricted = LicensePolicy.Evaluate(Verified(Now.AddDays(-16)), context, Now, false);
        Assert.Equal(LicenseState.Restricted, restricted.State);
        Assert.False(restricted.CanStartNewWork);

        // A payload fingerprint that differs, with the mismatch recorded 31 days back, restricts
        // even an unexpired license.
        var moved = LicensePolicy.Evaluate(Verified(Now.AddDays(60), "other"), context with { HardwareMismatchSince = Now.AddDays(-31) }, Now, false);
        Assert.Equal(LicenseState.Restricted, moved.State);
        Assert.True(moved.HardwareChanged);
        // The same payload checked against a different installation id is Blocked, not just
        // Restricted.
        var foreign = LicensePolicy.Evaluate(Verified(Now.AddDays(60)), context with { InstallationId = Guid.NewGuid() }, Now, false);
        Assert.Equal(LicenseState.Blocked, foreign.State);
    }
}
