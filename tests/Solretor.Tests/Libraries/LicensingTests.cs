using Solretor.Licensing;

namespace Solretor.Tests.Libraries;

public class LicensingTests
{
    private static readonly DateTimeOffset Now = new(2026, 12, 13, 12, 0, 0, TimeSpan.Zero);

    private static LicenseContext Context(DateTimeOffset? trialStartedAt, bool demo = false) =>
        new(Guid.NewGuid(), "abc", null, null, trialStartedAt, demo);

    [Fact]
    public void A_new_installation_is_in_trial_until_its_days_run_out()
    {
        var trial = LicensePolicy.Evaluate(null, Context(Now.AddDays(-2)), Now, false);
        Assert.Equal(LicenseState.Trial, trial.State);
        Assert.True(trial.CanStartNewWork);
        Assert.Equal("TRIAL", trial.State.ToWire());

        var ended = LicensePolicy.Evaluate(null, Context(Now.AddDays(-8)), Now, false);
        Assert.Equal(LicenseState.Restricted, ended.State);
        Assert.False(ended.CanStartNewWork);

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
        var observed = ClockGuard.Observe(Now.AddDays(-30), Now, null);
        Assert.True(observed.RollbackDetected);
        Assert.Equal(Now, observed.EffectiveNow);

        Assert.Equal(Now.AddMinutes(1), ClockGuard.BoundedAdvance(Now, Now.AddDays(3), TimeSpan.FromMinutes(1)));
        Assert.Equal(Now, ClockGuard.BoundedAdvance(Now, Now.AddDays(-3), TimeSpan.FromMinutes(1)));
    }
}
