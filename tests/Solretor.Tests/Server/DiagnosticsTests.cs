/*
 * Checks that the diagnostics report an owner fetches matches figures the test can work out
 * itself, such as the embedded schema migrations, the fixture's data directory and the trial
 * license. It also checks that the support bundle zip carries the same report as a JSON entry. A
 * call without sign-in, on the fixture's plain client, must get 401.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Solretor.Api.Infrastructure;
using Solretor.Contracts;
using Solretor.ServiceDefaults;

namespace Solretor.Tests.Server;

public class DiagnosticsTests(ServerFixture server) : IClassFixture<ServerFixture>
{
    [Fact]
    public async Task The_diagnostics_report_and_the_support_bundle_carry_the_servers_figures()
    {
        var owner = await server.SignInAsync();
        var report = (await owner.GetFromJsonAsync<DiagnosticsResponse>("api/v1/diagnostics"))!;
        var migrations = SchemaMigrator.LoadEmbedded();
        Assert.True(report.Database.Reachable, report.Database.Error);
        // The schema version is the highest embedded migration version written as text, and the
        // applied count is the number of embedded migrations.
        Assert.Equal((migrations.Max(m => m.Version).ToString(), migrations.Count), (report.Database.SchemaVersion, report.Database.AppliedMigrations));
        Assert.True(report.Database.SizeBytes > 0);
        Assert.Equal(("TRIAL", "TRIAL"), (report.License.State, report.Server.LicenseState));
        Assert.Equal(report.License.InstallationId, report.Server.InstallationId);
        Assert.Equal((server.DataDirectory, Path.Combine(server.DataDirectory, "logs")), (report.Storage.DataDirectory, report.Storage.LogDirectory));
        Assert.Equal("NOT_CHECKED", report.InternetStatus);
        Assert.True(report.ActiveTerminals >= 1);
        Assert.NotNull(report.Clock.HighWaterMark);
        // No print agent runs in the test fixture, so both printing figures are zero.
        Assert.Equal((0, 0L), (report.Printing.AgentsOnline, report.Printing.Failed));
        Assert.True(report.Backup!.Enabled);
        Assert.True(report.Security!.HasRecoveryKey);

        var bundle = await owner.GetAsync("api/v1/diagnostics/support-bundle");
        Assert.Equal("application/zip", bundle.Content.Headers.ContentType!.MediaType);
        Assert.StartsWith("solretor-suporte-", bundle.Content.Headers.ContentDisposition!.FileNameStar);
        using var zip = new ZipArchive(await bundle.Content.ReadAsStreamAsync());
        // The entry is read with MesaJson.Options, and matching the installation id and data
        // directory ties it to this server's report.
        var packed = (await JsonSerializer.DeserializeAsync<DiagnosticsResponse>(zip.GetEntry("diagnostico.json")!.Open(), MesaJson.Options))!;
        Assert.Equal((report.Server.InstallationId, report.Storage.DataDirectory), (packed.Server.InstallationId, packed.Storage.DataDirectory));

        Assert.Equal(HttpStatusCode.Unauthorized, (await server.Client.GetAsync("api/v1/diagnostics")).StatusCode);
    }
}
