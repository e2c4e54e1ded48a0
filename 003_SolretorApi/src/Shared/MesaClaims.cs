namespace Solretor.Api.Shared;

/// <summary>Tipos de claim próprios da aplicação.</summary>
public static class MesaClaims
{
    /// <summary>
    /// Claim type names read back from issued tokens; renaming them invalidates sessions already
    /// issued.
    /// </summary>
    public const string UserId = "solretor:uid";
    public const string SessionId = "solretor:sid";
    public const string OrganizationId = "solretor:org";
}
