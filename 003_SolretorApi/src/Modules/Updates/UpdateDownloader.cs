using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Options;
using Solretor.Api.Hosting;
using Solretor.Contracts;
using Solretor.Licensing;
using Solretor.ServiceDefaults;

namespace Solretor.Api.Modules.Updates;

/// <summary>
/// Looks for new releases on the feed at <see cref="UpdatesOptions.FeedUrl"/> and, when one is
/// newer than the running server, downloads its package and hands it to
/// <see cref="UpdateService.StageAsync"/> — the same gate as an uploaded package, so nothing
/// unsigned gets in. It never applies anything: applying stays an operator's decision.
/// </summary>
/// <remarks>
/// The feed is a JSON document <c>{"releases":[{"version":"1.4.0","rid":"linux-x64","url":"…"}]}</c>;
/// a relative <c>url</c> is resolved against the feed's own address.
/// </remarks>
public sealed class UpdateDownloader(
    IHttpClientFactory clients,
    UpdateService updates,
    IOptions<SolretorOptions> options,
    TimeProvider time,
    ILogger<UpdateDownloader> log) : BackgroundService
{
    /// <summary>The named client used for the feed and the packages.</summary>
    public const string HttpClientName = "update-feed";

    /// <summary>One check at a time; a manual check waits for a running one.</summary>
    private readonly SemaphoreSlim gate = new(1, 1);

    private DateTimeOffset? checkedAt;
    private string? latestVersion;
    private string? error;

    private UpdatesOptions Settings => options.Value.Updates;

    private bool Enabled => !string.IsNullOrWhiteSpace(Settings.FeedUrl);

    /// <summary>The last check as the operator sees it; only this process's checks count.</summary>
    public UpdateCheckResponse Status() => new(Enabled, checkedAt, latestVersion, error);

    /// <summary>
    /// A check an operator asked for: a newer release is downloaded and staged even when automatic
    /// downloads are off. Does nothing while no feed is configured. Failures end up in
    /// <see cref="Status"/>, not in an exception.
    /// </summary>
    public Task CheckAsync(CancellationToken ct) => CheckAsync(download: true, ct);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        if (!Enabled)
        {
            return;
        }

        // The first check runs at start; a zero or negative interval still waits an hour.
        using var timer = new PeriodicTimer(TimeSpan.FromHours(Math.Max(1, Settings.CheckIntervalHours)));
        do
        {
            await CheckAsync(Settings.AutoDownload, stoppingToken);
        }
        while (await timer.WaitForNextTickAsync(stoppingToken));
    }

    private async Task CheckAsync(bool download, CancellationToken ct)
    {
        if (!Enabled)
        {
            return;
        }

        await gate.WaitAsync(ct);
        try
        {
            var client = clients.CreateClient(HttpClientName);
            var feedAddress = new Uri(Settings.FeedUrl!, UriKind.Absolute);
            var feed = await client.GetFromJsonAsync<Feed>(feedAddress, MesaJson.Options, ct);
            var release = (feed?.Releases ?? [])
                .Where(r => string.Equals(r.Rid, UpdateService.Rid, StringComparison.Ordinal)
                    && !string.IsNullOrWhiteSpace(r.Version) && !string.IsNullOrWhiteSpace(r.Url))
                .OrderByDescending(r => r.Version, Comparer<string>.Create(ReleaseVersions.Compare))
                .FirstOrDefault();
            latestVersion = release?.Version;

            if (download && release is not null
                && ReleaseVersions.Compare(release.Version, Modules.Licensing.LicenseService.ServerVersion) > 0
                && !updates.IsStaged(release.Version))
            {
                using var response = await client.GetAsync(new Uri(feedAddress, release.Url),
                    HttpCompletionOption.ResponseHeadersRead, ct);
                response.EnsureSuccessStatusCode();
                await using var package = await response.Content.ReadAsStreamAsync(ct);
                var staged = await updates.StageAsync(package, ct);
                log.LogInformation("Update {Version} downloaded from the release feed and staged", staged.Version);
            }

            error = null;
        }
        catch (Exception exception) when (exception is HttpRequestException or JsonException or UriFormatException
                                              or BusinessRuleException
                                          || (exception is TaskCanceledException && !ct.IsCancellationRequested))
        {
            error = exception switch
            {
                BusinessRuleException refused => "O pacote publicado foi recusado: " + refused.Message,
                JsonException => "O canal de atualizações respondeu algo que não é uma lista de versões.",
                UriFormatException => "O endereço do canal de atualizações é inválido.",
                TaskCanceledException => "O canal de atualizações não respondeu a tempo.",
                _ => "Não foi possível consultar o canal de atualizações: " + exception.Message,
            };
            log.LogWarning(exception, "Release feed check failed");
        }
        finally
        {
            checkedAt = time.GetUtcNow();
            gate.Release();
        }
    }

    private sealed record Feed(IReadOnlyList<FeedRelease>? Releases);

    private sealed record FeedRelease(string Version, string Rid, string Url);
}
