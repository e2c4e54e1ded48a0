/*
 * Drives the diagnostics page of a signed-in desk against the class's shared server and runs each
 * of its commands in turn. Before the desk signs in, the owner's HTTP client registers a printer
 * and queues a test page that fails. Each step then checks the page's messages, the till's
 * clipboard, opened and saved files, or the stored settings. The failed job has to exist before
 * the retry step, which is why it is queued first and polled for.
 */
using System.Net.Http.Json;
using Solretor.Contracts;
using Solretor.Desktop.ViewModels;

namespace Solretor.Tests.Desktop;

public class DesktopDiagnosticsTests(SecureServerFixture server) : IClassFixture<SecureServerFixture>
{
    [Fact]
    public async Task D10_the_diagnostics_screen_reports_backs_up_retries_pairs_updates_and_keeps_the_scanner()
    {
        // A printer on a loopback port where nothing listens: its test page fails on the server.
        var owner = await server.SignInAsync();
        var printer = await (await owner.PostAsJsonAsync("api/v1/printers", new PrinterRequest("CAIXA", "Impressora do caixa",
            Kind: "THERMAL_80", Connection: """{"transport":"tcp","host":"127.0.0.1","port":9}"""))).Content.ReadFromJsonAsync<PrinterResponse>();
        (await owner.PostAsync($"api/v1/printers/{printer!.Id}/test", null)).EnsureSuccessStatusCode();

        await using var desk = await Desk.SignInAsync(server);
        var page = await desk.OpenAsync<DiagnosticsViewModel>("diagnostics");
        Assert.Contains(page.Sections, s => s.Title == "Banco de dados");
        await page.CopyCommand.ExecuteAsync(null);
        Assert.Contains("\"diagnostics\"", desk.Till.Copied);

        await page.BackupNowCommand.ExecuteAsync(null);
        // Either message is asserted, so a failed backup shows its error text instead of null.
        Assert.StartsWith("Backup feito no servidor", page.InfoMessage ?? page.ErrorMessage);
        await page.CheckRestoreCommand.ExecuteAsync(null);
        Assert.StartsWith("Teste de restauração OK", page.InfoMessage ?? page.ErrorMessage);

        // The failure is recorded on the server some time after the request returns. The page is
        // refreshed until the Impressão section's failed-job count is no longer "0". Only then
        // does the retry below have one job to resend, matching "1 impressão".
        await Desk.Until(async () =>
        {
            await page.RefreshCommand.ExecuteAsync(null);
            return page.Sections.Single(s => s.Title == "Impressão").Items.Any(i => i.Label == "Trabalhos com falha" && i.Value != "0");
        }, "a página de teste não falhou");
        await page.RetryFailedPrintsCommand.ExecuteAsync(null);
        Assert.Equal("1 impressão(ões) enviada(s) de novo.", page.InfoMessage ?? page.ErrorMessage);

        await page.ShowPhonePairingCommand.ExecuteAsync(null);
        Assert.True(page.HasPhonePairing, page.InfoMessage ?? page.ErrorMessage);
        Assert.Contains("https://", page.PhonePairingText);

        // No release key of the maker is trusted here, so a package of unknown origin is refused.
        desk.Till.BytesToOpen = "PK\u0003\u0004 pacote sem assinatura"u8.ToArray();
        await page.ReceiveUpdateCommand.ExecuteAsync(null);
        Assert.True(page.HasError && !page.CanApplyUpdate, page.InfoMessage);

        await page.IssueRecoveryKeyCommand.ExecuteAsync(null);
        Assert.False(string.IsNullOrEmpty(page.IssuedRecoveryKey), page.ErrorMessage);

        await page.SaveSupportBundleCommand.ExecuteAsync(null);
        var bundle = Assert.Single(desk.Till.Saved);
        // The saved bundle is read back from disk and must start with the bytes "PK", the opening
        // of a zip archive. Its path must also appear in the copied text.
        Assert.Equal("PK"u8.ToArray(), (await File.ReadAllBytesAsync(bundle))[..2]);
        Assert.Contains(bundle, page.CopiedText);

        // Setting the property persists it at once: the stored settings and a freshly opened
        // diagnostics page both read it back as true.
        page.BarcodeScanner = true;
        Assert.True(desk.Services.Settings.Load().BarcodeScanner);
        Assert.True((await desk.OpenAsync<DiagnosticsViewModel>("diagnostics")).BarcodeScanner);
    }
}
