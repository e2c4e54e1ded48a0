using System.Net;

namespace Solretor.Api.Modules.Licensing;

/// <summary>La risposta del portale licenze.</summary>
public sealed record PortalAnswer(HttpStatusCode? Status, string? LicenseFile, string? InstallationToken, string? Message)
{
    /// <summary><see langword="true"/> quando il portale ha dato una risposta, anche un rifiuto e non solo
    /// l'esito positivo.</summary>
    public bool Reached => Status is not null;
}
