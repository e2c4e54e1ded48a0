/*
 * Builds signed release packages and checks how the server stages, refuses and applies them.
 * ReleasePackages holds one process-wide P-256 key and writes its public half where the server is
 * told to trust it. It also lays out a release folder and signs and zips it; the supervisor tests
 * use the same helpers. UpdateFixture adds a local object-store feed to the server fixture. The
 * tests upload packages directly or publish them on that feed, then read back the update status,
 * and each refusal is matched on both its code and its message.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Builder;
using Solretor.Api.Modules.Updates;
using Solretor.Contracts;
using Solretor.Licensing;
using Solretor.StandIns;

namespace Solretor.Tests.Server;

/// <summary>
/// Release packages as the maker builds them, signed with a key the test makes; the server trusts
/// its public half only through <c>Solretor:Updates:DevelopmentReleaseKeyFiles</c>.
/// </summary>
public static class ReleasePackages
{
    /// <summary>
    /// Created once per test process and shared by every package, fixture and test that uses this
    /// class.
    /// </summary>
    public static readonly ECDsa Key = ECDsa.Create(ECCurve.NamedCurves.nistP256);

    /// <summary>The settings that trust <see cref="Key"/> as the release key "teste" (no licence key).</summary>
    public static IEnumerable<string> Trust(string directory)
    {
        var file = Path.Combine(directory, "teste.public.pem");
        File.WriteAllText(file, Key.ExportSubjectPublicKeyInfoPem());
        // The keys carry no leading "--" because they are configuration settings; callers add it
        // when passing them on a command line.
        return ["Solretor:Licensing:TrustDevelopmentKeys=true", $"Solretor:Updates:DevelopmentReleaseKeyFiles:0={file}"];
    }

    /// <summary>A release folder: the server (a copy of <paramref name="server"/>, or a placeholder) and a desktop build.</summary>
    public static string Folder(string? server = null)
    {
        var root = Directory.CreateTempSubdirectory("solretor-pacote").FullName;
        Directory.CreateDirectory(Path.Combine(root, "servidor"));
        Directory.CreateDirectory(Path.Combine(root, "caixa"));
        if (server is null) File.WriteAllText(Path.Combine(root, "servidor", "Solretor.Api"), "#!/bin/sh\n");
        else foreach (var file in Directory.EnumerateFiles(server))
            File.Copy(file, Path.Combine(root, "servidor", Path.GetFileName(file)));
        // A fresh GUID makes each release's desktop file unique, so a downloaded or installed copy
        // can be matched to its own package.
        File.WriteAllText(Path.Combine(root, "caixa", "Solretor.Desktop"), "caixa " + Guid.NewGuid());
        return root;
    }

    /// <summary>Signs the folder's manifest and zips the folder.</summary>
    public static ByteArrayContent Zip(string root, string version, ECDsa? key = null, string keyId = "teste", Action? afterSigning = null)
    {
        // The manifest is built from the folder's contents before manifest.json and manifest.sig
        // are written into it.
        var manifest = ReleaseManifests.Serialize(ReleaseManifests.Build(root, version, UpdateService.Rid, DateTimeOffset.UtcNow, null));
        File.WriteAllBytes(Path.Combine(root, "manifest.json"), manifest);
        // The key id is stored with the signature, so a test can pass an id the server does not
        // know, or the known id "teste" with another key.
        File.WriteAllBytes(Path.Combine(root, "manifest.sig"), ReleaseManifests.Sign(manifest, keyId, key ?? Key));
        // Runs after signing and before zipping, so a change made here reaches the package but not
        // its signed manifest.
        afterSigning?.Invoke();
        var zip = root + ".zip";
        // ZipFile.CreateFromDirectory throws if the target file exists, so a zip left from an
        // earlier call is deleted first.
        File.Delete(zip);
        ZipFile.CreateFromDirectory(root, zip);
        var content = new ByteArrayContent(File.ReadAllBytes(zip));
        content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        return content;
    }
}

/// <summary>A server trusting the test's release key, whose release feed is the object store stand-in.</summary>
public class UpdateFixture : ServerFixture
{
    /// <summary>
    /// Port 0 lets the feed bind any free port; tests read the address back from Urls.
    /// </summary>
    public WebApplication Feed { get; } = ObjectStore.Create("http://127.0.0.1:0", Directory.CreateTempSubdirectory("solretor-feed").FullName);

    /// <summary>
    /// AutoDownload is off, so the feed is read only when a test asks for a check.
    /// </summary>
    protected override IEnumerable<string> Settings =>
        [.. ReleasePackages.Trust(DataDirectory), $"Solretor:Updates:FeedUrl={Feed.Urls.First()}/lancamentos/feed.json", "Solretor:Updates:AutoDownload=false"];

    public override async Task InitializeAsync()
    {
        // The feed starts before the server and is disposed after it, so it is listening for the
        // server's whole lifetime.
        await Feed.StartAsync();
        await base.InitializeAsync();
    }

    public override async Task DisposeAsync()
    {
        await base.DisposeAsync();
        await Feed.DisposeAsync();
    }
}

public class UpdateTests(UpdateFixture server) : IClassFixture<UpdateFixture>
{
    [Fact]
    public async Task A_signed_package_is_staged_when_uploaded_and_when_the_feed_publishes_a_newer_one()
    {
        var owner = await server.SignInAsync();
        // A package uploaded straight to the server is staged as 1.0.1.
        var uploaded = await owner.PostAsync("api/v1/updates/packages", ReleasePackages.Zip(ReleasePackages.Folder(), "1.0.1"));
        Assert.True(uploaded.IsSuccessStatusCode, await uploaded.Content.ReadAsStringAsync());
        Assert.Equal("1.0.1", (await uploaded.Content.ReadFromJsonAsync<StagedUpdateResponse>())!.Version);

        // The feed client writes into the object store's lancamentos folder, which holds feed.json
        // and the package it names.
        using var feed = new HttpClient { BaseAddress = new Uri(server.Feed.Urls.First() + "/lancamentos/") };
        (await feed.PutAsync("solretor-1.0.2.zip", ReleasePackages.Zip(ReleasePackages.Folder(), "1.0.2"))).EnsureSuccessStatusCode();
        (await feed.PutAsJsonAsync("feed.json", new { releases = new[] { new { version = "1.0.2", rid = UpdateService.Rid, url = "solretor-1.0.2.zip" } } })).EnsureSuccessStatusCode();
        var checkedFeed = (await (await owner.PostAsync("api/v1/updates/check", null)).Content.ReadFromJsonAsync<UpdateStatusResponse>())!;
        // Online reports the newer release 1.0.2; CheckedAt is copied from the response because
        // its time cannot be predicted.
        Assert.Equal(new UpdateCheckResponse(true, checkedFeed.Online!.CheckedAt, "1.0.2", null), checkedFeed.Online);

        var status = (await owner.GetFromJsonAsync<UpdateStatusResponse>("api/v1/updates"))!;
        // Staged versions are listed newest first, and after the check 1.0.2 is among them.
        Assert.Equal(["1.0.2", "1.0.1"], status.Staged.Select(s => s.Version));
        // The fixture's server runs 1.0.0 with no supervisor.
        Assert.Equal(("1.0.0", UpdateService.Rid, false), (status.RunningVersion, status.Rid, status.Supervised));
    }

    [Fact]
    public async Task A_package_no_trusted_key_verifies_or_that_changed_after_signing_is_refused_and_nothing_applies_unsupervised()
    {
        var owner = await server.SignInAsync();
        var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var altered = ReleasePackages.Folder();
        // Four packages, each refused for one reason: an unknown key id, the known id "teste"
        // signed by another key, a file changed after signing, and a version no newer than the
        // running 1.0.0.
        var cases = new (HttpContent Package, string Message)[]
        {
            (ReleasePackages.Zip(ReleasePackages.Folder(), "2.0.0", other, "outra"), "Pacote assinado por uma chave que esta versão não reconhece (outra)."),
            (ReleasePackages.Zip(ReleasePackages.Folder(), "2.0.0", other), "A assinatura do pacote não confere: o pacote foi alterado ou não é do Solretor."),
            (ReleasePackages.Zip(altered, "2.0.0", afterSigning: () => File.AppendAllText(Path.Combine(altered, "caixa", "Solretor.Desktop"), "!")),
                "Arquivo alterado no pacote: caixa/Solretor.Desktop."),
            (ReleasePackages.Zip(ReleasePackages.Folder(), "1.0.0"), "A versão 1.0.0 não é mais nova que a em uso (1.0.0)."),
        };
        foreach (var (package, message) in cases)
        {
            var refused = await ServerLicensingTests.Error(await owner.PostAsync("api/v1/updates/packages", package));
            Assert.Equal(("update_package_invalid", message), (refused.Code, refused.Message));
        }
        // None of the refused 2.0.0 packages was staged.
        Assert.DoesNotContain((await owner.GetFromJsonAsync<UpdateStatusResponse>("api/v1/updates"))!.Staged, s => s.Version == "2.0.0");

        (await owner.PostAsync("api/v1/updates/packages", ReleasePackages.Zip(ReleasePackages.Folder(), "1.1.0"))).EnsureSuccessStatusCode();
        // A valid package is staged, but applying it is refused because this server runs
        // unsupervised.
        Assert.Equal("update_not_supervised", (await ServerLicensingTests.Error(await owner.PostAsync("api/v1/updates/1.1.0/apply", null))).Code);
        // Nothing has been applied, and the desktop endpoint answers 404 on the fixture's client.
        Assert.Equal(HttpStatusCode.NotFound, (await server.Client.GetAsync("api/v1/updates/desktop")).StatusCode);
    }
}
