/*
 * Runs a licence portal on a loopback port for a dedicated server fixture, then drives a desk's
 * licence page through requests the server or the portal refuses. After each refusal the test
 * checks that the trial state is unchanged.
 */
using Microsoft.AspNetCore.Builder;
using Solretor.Desktop.ViewModels;
using Solretor.StandIns;
using Solretor.Tests.Server;

namespace Solretor.Tests.Desktop;

/// <summary>A server whose licence portal is the loopback stand-in that refuses every request.</summary>
public sealed class RefusingPortalServer : ServerFixture
{
    private WebApplication portal = null!;

    protected override IEnumerable<string> Settings => [$"Solretor:Licensing:PortalUrl={portal.Urls.First()}/"];

    public override async Task InitializeAsync()
    {
        // Port 0 lets the system choose a port. Settings reads the bound address from portal.Urls,
        // so the portal has to be started before base.InitializeAsync builds the server.
        portal = LicensePortal.Create("http://127.0.0.1:0");
        await portal.StartAsync();
        await base.InitializeAsync();
    }

    public override async Task DisposeAsync()
    {
        // Teardown runs in reverse order: the server first, then the portal it points to.
        await base.DisposeAsync();
        await portal.DisposeAsync();
    }
}

public class DesktopLicenseTests(RefusingPortalServer server) : IClassFixture<RefusingPortalServer>
{
    [Fact]
    public async Task D11_the_licence_screen_shows_the_trial_and_the_refusals_of_server_and_portal()
    {
        await using var desk = await Desk.SignInAsync(server);
        var page = await desk.OpenAsync<LicenseViewModel>("license");
        await Desk.Until(() => page.License is not null, page.ErrorMessage);
        Assert.Equal("Período de avaliação", page.StateText);
        Assert.True(page.CanManage);

        // A licence document whose signature does not verify is refused, and the state stays
        // TRIAL.
        desk.Till.TextToOpen = """{"payload":"eyJsaWNlbnNlSWQiOiJmYWxzYSJ9","signature":"AAAA"}""";
        await page.ImportCommand.ExecuteAsync(null);
        Assert.True(page.HasError);
        Assert.Equal("TRIAL", page.License!.State);

        await page.GenerateActivationRequestCommand.ExecuteAsync(null);
        var request = Assert.Single(desk.Till.Saved);
        // The saved activation request carries the installation id, and its path is reported in
        // the info message.
        Assert.Contains(page.License.InstallationId.ToString(), await File.ReadAllTextAsync(request));
        Assert.Contains(request, page.InfoMessage);

        page.ActivationCode = "ABCD-EFGH-IJKL";
        await page.ActivateOnlineCommand.ExecuteAsync(null);
        Assert.Contains("código recusado", page.ErrorMessage);

        await page.RenewNowCommand.ExecuteAsync(null);
        Assert.True(page.HasError, page.InfoMessage);
        Assert.Equal("TRIAL", page.License.State);
    }
}
