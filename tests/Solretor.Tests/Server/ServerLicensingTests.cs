/*
 * Tests licensing through two server fixtures. LicensePortalFixture runs a local portal app that
 * every licence call reaches. MovedClockFixture replaces the server's TimeProvider with a clock
 * whose offset a test sets, and points licensing at an address expected to give no answer. The
 * trial state, licence import, online activation and renewal are checked against the portal's
 * replies. After the clock moves forward, a refresh must restrict new service and cash sessions.
 */
using System.Net;
using System.Net.Http.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using Solretor.Api.Modules.Licensing;
using Solretor.Contracts;
using Solretor.StandIns;

namespace Solretor.Tests.Server;

/// <summary>A server whose licence portal is the stand-in that refuses everything.</summary>
public class LicensePortalFixture : ServerFixture
{
    /// <summary>
    /// Port 0 lets the system choose the port, so the real address is known only after the app
    /// starts.
    /// </summary>
    public WebApplication Portal { get; } = LicensePortal.Create("http://127.0.0.1:0");

    /// <summary>
    /// The portal's bound address plus a trailing slash is handed to the server as its portal
    /// setting.
    /// </summary>
    protected override IEnumerable<string> Settings => [$"Solretor:Licensing:PortalUrl={Portal.Urls.First()}/"];

    public override async Task InitializeAsync()
    {
        // The portal must start before the base setup reads Settings, since Urls holds the bound
        // port only after start.
        await Portal.StartAsync();
        await base.InitializeAsync();
    }

    public override async Task DisposeAsync()
    {
        // The server is stopped first, so it no longer calls the portal when the portal goes away.
        await base.DisposeAsync();
        await Portal.DisposeAsync();
    }
}

/// <summary>A server on a clock the test moves, whose portal address answers nothing.</summary>
public class MovedClockFixture : ServerFixture
{
    public MovedClock Clock { get; } = new();

    protected override IEnumerable<string> Settings => ["Solretor:Licensing:PortalUrl=http://127.0.0.1:9/"];

    /// <summary>
    /// Registered over the server's own services, so every time the server reads comes from Clock.
    /// </summary>
    protected override void ConfigureServices(IServiceCollection services) => services.AddSingleton<TimeProvider>(Clock);

    public sealed class MovedClock : TimeProvider
    {
        public TimeSpan Offset { get; set; }
        /// <summary>
        /// With a zero offset the clock follows system time. Setting Offset shifts every later
        /// read.
        /// </summary>
        public override DateTimeOffset GetUtcNow() => TimeProvider.System.GetUtcNow() + Offset;
    }
}

public class ServerLicensingTests(LicensePortalFixture server) : IClassFixture<LicensePortalFixture>
{
    [Fact]
    public async Task A_new_installation_works_in_trial_refuses_licences_it_cannot_verify_and_reports_the_portals_refusal()
    {
        var owner = await server.SignInAsync();
        var status = (await owner.GetFromJsonAsync<LicenseStatusResponse>("api/v1/license"))!;
        Assert.Equal("TRIAL", status.State);
        Assert.True(status.CanStartNewWork);
        // During the trial, opening a counter session succeeds with 201 Created.
        Assert.Equal(HttpStatusCode.Created, (await owner.PostAsJsonAsync("api/v1/service-sessions",
            new OpenSessionRequest(SessionKinds.Counter, null, 1, null, null))).StatusCode);

        var request = (await owner.GetFromJsonAsync<ActivationRequestResponse>("api/v1/license/activation-request"))!;
        Assert.Equal(("solretor-activation-request/v1", status.InstallationId, "Bar do Porto"),
            (request.Format, request.InstallationId, request.OrganizationName));

        // A JSON body that is not a licence file is refused with license_invalid.
        var refused = await Error(await owner.PutAsJsonAsync("api/v1/license", new ImportLicenseRequest("{\"plano\":\"PRO\"}")));
        Assert.Equal(("license_invalid", "Licença recusada: arquivo de licença ilegível ou de formato desconhecido."), (refused.Code, refused.Message));

        var activation = await Error(await owner.PostAsJsonAsync("api/v1/license/activate", new ActivateLicenseRequest("ABCD-EFGH-1234")));
        Assert.Equal("license_activation_refused", activation.Code);
        // The refusal message carries this installation's id.
        Assert.Contains($"código recusado para a instalação {status.InstallationId}", activation.Message);
        // Renewal with no earlier online activation is refused with its own code.
        Assert.Equal("license_not_activated_online", (await Error(await owner.PostAsync("api/v1/license/renew", null))).Code);
        // None of the refusals change the state.
        Assert.Equal("TRIAL", (await owner.GetFromJsonAsync<LicenseStatusResponse>("api/v1/license"))!.State);
    }

    [Fact]
    public async Task A_renewal_the_portal_refuses_clears_the_token_and_is_recorded()
    {
        // The token an earlier online activation would have left on the installation row.
        await using (var db = server.App.Services.GetRequiredService<NpgsqlDataSource>().CreateCommand("update installation set renewal_token = 'token-antigo'"))
            await db.ExecuteNonQueryAsync();
        var owner = await server.SignInAsync();

        // With a renewal token on the row, the portal's refusal surfaces as
        // license_renewal_failed.
        var renewal = await Error(await owner.PostAsync("api/v1/license/renew", null));
        Assert.Equal("license_renewal_failed", renewal.Code);
        Assert.Contains("nenhuma licença a renovar", renewal.Message);
        var status = (await owner.GetFromJsonAsync<LicenseStatusResponse>("api/v1/license"))!;
        // The failed renewal clears the token, so online renewal reads as off, and the portal's
        // message is kept as the last error.
        Assert.False(status.OnlineRenewal);
        Assert.Contains("nenhuma licença a renovar", status.LastRenewalError);
        Assert.Equal("TRIAL", status.State);
    }

    /// <summary>
    /// Asserts failure before reading the body, so a success is never read as an error. It is
    /// internal so the trial-end tests can reuse it.
    /// </summary>
    internal static async Task<ApiErrorBody> Error(HttpResponseMessage response)
    {
        Assert.False(response.IsSuccessStatusCode);
        return (await response.Content.ReadFromJsonAsync<ApiErrorBody>())!;
    }
}

public class ServerLicenseTrialEndTests(MovedClockFixture server) : IClassFixture<MovedClockFixture>
{
    [Fact]
    public async Task When_the_trial_has_ended_new_service_and_cash_sessions_are_refused()
    {
        var owner = await server.SignInAsync();
        // The register is created while still in trial, so that a cash session can be attempted on
        // it later.
        var register = (await (await owner.PostAsJsonAsync("api/v1/cash/registers", new CashRegisterRequest("CX9", "Caixa 9")))
            .Content.ReadFromJsonAsync<CashRegisterResponse>())!;

        // Moves the server clock eight days ahead.
        server.Clock.Offset = TimeSpan.FromDays(8);
        // The refresh recomputes the licence state now, after the move, instead of waiting for a
        // later check.
        await server.App.Services.GetRequiredService<LicenseService>().RefreshAsync(CancellationToken.None);
        owner = await server.SignInAsync();

        var status = (await owner.GetFromJsonAsync<LicenseStatusResponse>("api/v1/license"))!;
        Assert.Equal("RESTRICTED", status.State);
        Assert.False(status.CanStartNewWork);
        var service = await ServerLicensingTests.Error(await owner.PostAsJsonAsync("api/v1/service-sessions",
            new OpenSessionRequest(SessionKinds.Counter, null, 1, null, null)));
        var cash = await ServerLicensingTests.Error(await owner.PostAsJsonAsync("api/v1/cash/sessions",
            new OpenCashSessionRequest(register.Id, 0)));
        // Both refusals repeat the status message verbatim under one code.
        Assert.Equal(("license_restricts_new_work", status.Message), (service.Code, service.Message));
        Assert.Equal(("license_restricts_new_work", status.Message), (cash.Code, cash.Message));
    }

    [Fact]
    public async Task An_activation_with_no_portal_answering_is_told_apart_from_a_refusal()
    {
        var owner = await server.SignInAsync();
        var activation = await ServerLicensingTests.Error(await owner.PostAsJsonAsync("api/v1/license/activate", new ActivateLicenseRequest("ABCD-EFGH-1234")));
        // With no portal reply, the code differs from the license_activation_refused code that a
        // portal answer gives.
        Assert.Equal("license_portal_unreachable", activation.Code);
    }
}
