using Microsoft.Extensions.Options;
using Solretor.Api.Hosting;
using Solretor.Api.Modules.Licensing;
using Solretor.Api.Modules.Payments;
using Solretor.Api.Modules.Tenancy;
using Solretor.Contracts;
using Solretor.Licensing;

namespace Solretor.Api.Modules.Platform;

/// <summary>
/// What a client asks before it signs in: who the server is, and the local certificate authority
/// it may pin.
/// </summary>
public static class PlatformEndpoints
{
    /// <summary>The authority's certificate, DER, at the root: the fingerprint is its SHA-256.</summary>
    public static void MapPlatform(this IEndpointRouteBuilder app) =>
        app.MapGet("/tls/solretor-ca.crt", (IOptions<SolretorOptions> options, IServiceProvider services) =>
                options.Value.Tls.Enabled
                    ? Results.File(services.GetRequiredService<LocalTls>().Authority.RawData, "application/pkix-cert", "solretor-ca.crt")
                    : Results.NotFound())
           .WithTags("Platform");

    public static void MapPlatformInfo(this RouteGroupBuilder publicApi)
    {
        publicApi.MapGet("/server/info", (InstallationIdentity identity, LicenseService license, SetupGate gate,
                IOptions<SolretorOptions> options, TimeProvider time) =>
                Info(identity, license, gate, options.Value, time.GetUtcNow()))
           .WithTags("Platform");

        publicApi.MapGet("/tls", (IOptions<SolretorOptions> options, IServiceProvider services) =>
            {
                var settings = options.Value.Tls;
                if (!settings.Enabled) return new TlsInfoResponse(false, null, null, null, null, null);
                var tls = services.GetRequiredService<LocalTls>();
                var host = tls.Hosts.FirstOrDefault(h => h != "localhost") ?? "localhost";
                var url = $"https://{(host.Contains(':') ? $"[{host}]" : host)}:{settings.HttpsPort}/";
                return new TlsInfoResponse(true, settings.HttpsPort, tls.Fingerprint, Fingerprints.Short(tls.Fingerprint),
                    url, PixCode.Modules(url));
            })
           .WithTags("Platform");
    }

    /// <summary>Who the server is; also the head of the diagnostics report.</summary>
    internal static ServerInfoResponse Info(InstallationIdentity identity, LicenseService license, SetupGate gate,
        SolretorOptions settings, DateTimeOffset now) =>
        new("Solretor", LicenseService.ServerVersion, "v1", identity.Mode, identity.Id,
            identity.Name, now, settings.MinDesktopVersion, ["password"],
            license.Current.Evaluation.State.ToWire(),
            settings.Demo ? Editions.Demo : Editions.Real,
            gate.Required,
            settings.Demo
                ? new DemoAccessResponse(DemoSeeder.OrganizationSlug, DemoSeeder.DemoPassword,
                    DemoSeeder.Operators.Select(o => new DemoOperatorResponse(o.Login, o.DisplayName, o.Role)).ToList())
                : null);
}
