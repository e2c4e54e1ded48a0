/*
 * Plain settings classes hold integration configuration: telemetry export, a periodic connectivity
 * probe, a fiscal-document provider, and payment terminals and a bank. Every property is mutable
 * with a default, so a configuration binder can fill only the values present and keep the defaults
 * for the rest. Nested option objects are created up front, so reading a sub-section never yields
 * null. The bank class also works out from its base address whether a client certificate is
 * needed.
 */
namespace Solretor.Api.Hosting;

public sealed class TelemetryOptions
{
    public string? OtlpEndpoint { get; set; }
}

public sealed class InternetProbeOptions
{
    public string? Url { get; set; }
    /// <summary>
    /// The default of 300 seconds means one probe every five minutes.
    /// </summary>
    public int IntervalSeconds { get; set; } = 300;
}

public sealed class FiscalOptions
{
    public FocusOptions Focus { get; set; } = new();
}

public sealed class FocusOptions
{
    public string Token { get; set; } = "";
    public string BaseAddress { get; set; } = "https://homologacao.focusnfe.com.br/";
    public int TimeoutSeconds { get; set; } = 30;
}

public sealed class PaymentOptions
{
    public string Terminal { get; set; } = "none";
    public string Bank { get; set; } = "none";
    /// <summary>
    /// Units differ: the two lifetimes are in minutes, while the poll interval is in seconds.
    /// </summary>
    public int ChargeMinutes { get; set; } = 5;
    public int PixMinutes { get; set; } = 15;
    public int PollSeconds { get; set; } = 3;
    public SimulatorOptions Simulator { get; set; } = new();
    public CieloOptions Cielo { get; set; } = new();
    public StoneOptions Stone { get; set; } = new();
    public BancoDoBrasilOptions BancoDoBrasil { get; set; } = new();
}

public sealed class SimulatorOptions
{
    public int ApproveAfterSeconds { get; set; } = 4;
}

public sealed class CieloOptions
{
    public string ClientId { get; set; } = "";
    public string AccessToken { get; set; } = "";
    public string MerchantId { get; set; } = "";
    public string BaseAddress { get; set; } = "https://api.cielo.com.br/sandbox-lio/order-management/v1/";
    public int TimeoutSeconds { get; set; } = 15;
}

public sealed class TerminalDeviceOptions
{
    public string Serial { get; set; } = "";
    public string Name { get; set; } = "";
}

public sealed class StoneOptions
{
    public string SecretKey { get; set; } = "";
    public string ServiceRefererName { get; set; } = "";
    /// <summary>
    /// Collections start empty rather than null, so callers can enumerate them without checks.
    /// </summary>
    public string[] DeviceSerialNumbers { get; set; } = [];
    public List<TerminalDeviceOptions> Devices { get; set; } = [];
    public string BaseAddress { get; set; } = "https://api.pagar.me/core/v5/";
    public int TimeoutSeconds { get; set; } = 15;
}

public sealed class BancoDoBrasilOptions
{
    public string ClientId { get; set; } = "";
    public string ClientSecret { get; set; } = "";
    public string AppKey { get; set; } = "";
    public string AppKeyParameter { get; set; } = "gw-dev-app-key";
    public string OAuthUrl { get; set; } = "https://oauth.hm.bb.com.br/oauth/token";
    public string BaseAddress { get; set; } = "https://api.hm.bb.com.br/pix/v2/";
    /// <summary>
    /// The scopes are one space-separated string, not an array.
    /// </summary>
    public string Scopes { get; set; } = "cob.write cob.read pix.write pix.read";
    public string? CertificatePath { get; set; }
    public string? CertificatePassword { get; set; }
    public int TimeoutSeconds { get; set; } = 15;
    /// <summary>
    /// A certificate is required only when the address contains neither ".hm." nor "sandbox",
    /// ignoring case. The default address contains ".hm.", so this gives false. An address with
    /// neither marker gives true.
    /// </summary>
    public bool RequiresCertificate => !BaseAddress.Contains(".hm.", StringComparison.OrdinalIgnoreCase)
        && !BaseAddress.Contains("sandbox", StringComparison.OrdinalIgnoreCase);
}
