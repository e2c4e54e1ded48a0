using Solretor.Api.Shared;

namespace Solretor.Api.Modules.Fiscal;

/// <summary>
/// The A1 certificate a unit signs fiscal documents with.
///
/// The certificate body and its password are only ever held here in protected form;
/// <see cref="FiscalCertificateVault"/> protects and unprotects them.
/// </summary>
public sealed class FiscalCertificate : IVersioned
{
    public Guid Id { get; set; }
    public Guid OrganizationId { get; set; }
    public Guid RestaurantUnitId { get; set; }
    public string SubjectName { get; set; } = "";
    public string SubjectCnpj { get; set; } = "";
    public string Thumbprint { get; set; } = "";
    public byte[] ProtectedPfx { get; set; } = Array.Empty<byte>();
    public byte[] ProtectedPassword { get; set; } = Array.Empty<byte>();
    public DateTimeOffset NotBefore { get; set; }
    public DateTimeOffset NotAfter { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
    public long Version { get; set; }

    /// <summary>Matrix and branches of one company share the 8-digit CNPJ root.</summary>
    public static string Root(string cnpj) =>
        cnpj.Length < 8 ? cnpj : cnpj[..8];
}
