using Solretor.Api.Infrastructure;
using Solretor.Api.Modules.Licensing;
using Solretor.Api.Shared;
using Solretor.Contracts;
using Solretor.ServiceDefaults;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.EntityFrameworkCore;

namespace Solretor.Api.Modules.Fiscal;

/// <summary>
/// Stores, describes and opens the unit's A1 certificate.
///
/// The private key is sensitive, but the right way to protect it is the same protector the rest of
/// the server uses, not a second mechanism for one table.
///
/// The certificate body and password are protected and unprotected only through this type, so
/// there is exactly one place where ciphertext becomes a key.
/// </summary>
public sealed class FiscalCertificateVault
{
    /// <summary>
    /// One purpose string for the protector. Changing it invalidates every stored certificate.
    /// </summary>
    private const string Purpose = "Solretor.Fiscal.Certificate.v1";
    private const string Aggregate = nameof(FiscalCertificate);

    private readonly MesaDbContext _db;
    private readonly TenantContext _tenant;
    private readonly UnitOfWork _unitOfWork;
    private readonly AuditWriter _audit;
    private readonly IDataProtectionProvider _protection;
    private readonly ModuleGate _modules;
    private readonly TimeProvider _time;

    public FiscalCertificateVault(
        MesaDbContext db,
        TenantContext tenant,
        UnitOfWork unitOfWork,
        AuditWriter audit,
        IDataProtectionProvider protection,
        ModuleGate modules,
        TimeProvider time)
    {
        _db = db;
        _tenant = tenant;
        _unitOfWork = unitOfWork;
        _audit = audit;
        _protection = protection;
        _modules = modules;
        _time = time;
    }

    /// <summary>
    /// Built from the same fixed purpose on every use, so anything protected here can only be
    /// unprotected through this protector.
    /// </summary>
    private IDataProtector Protector => _protection.CreateProtector(Purpose);

    public async Task<FiscalCertificateResponse?> GetAsync(CancellationToken ct)
    {
        var unitId = _tenant.UnitId;
        // The unit comes from the tenant, and the organization is checked only after loading, so a
        // row from another organization fails instead of being returned.
        var existing = await _db.FiscalCertificates.AsNoTracking().FirstOrDefaultAsync(c => c.RestaurantUnitId == unitId, ct);
        if (existing is null)
        {
            return null;
        }

        _tenant.RequireSameOrganization(existing.OrganizationId);
        return ToResponse(existing);
    }

    public Task<FiscalCertificateResponse> SaveAsync(UploadFiscalCertificateRequest request, CancellationToken ct)
    {
        return _unitOfWork.RunAsync(async token =>
        {
            // The licence is checked inside the unit of work, before anything is read or written.
            _modules.EnsureLicensed("fiscal-nfce");

            var unitId = _tenant.UnitId;
            // A profile is required first because the certificate's CNPJ root is compared with the
            // profile's below.
            var profile = await _db.FiscalProfiles.AsNoTracking().FirstOrDefaultAsync(p => p.RestaurantUnitId == unitId, token)
                ?? throw new BusinessRuleException("fiscal_profile_missing", "Salve a identificação fiscal da unidade antes de enviar o certificado.");
            _tenant.RequireSameOrganization(profile.OrganizationId);

            var pfx = Decode(request.PfxBase64);
            // Reading BEFORE any write means a wrong password or a file that does not parse as an
            // A1 stores nothing.
            var info = A1Certificate.Read(pfx, request.Password, _time.GetUtcNow());

            // A certificate of another company has no legitimate use here: the unit signs with its
            // own identity. Catching it at upload is the clearest place to say so.
            if (FiscalCertificate.Root(info.Cnpj) != FiscalCertificate.Root(profile.Cnpj))
            {
                throw new BusinessRuleException(
                    "certificate_other_company",
                    $"Este certificado é do CNPJ {info.Cnpj}, de outra empresa que não a desta unidade ({profile.Cnpj}).");
            }

            var existing = await _db.FiscalCertificates.FirstOrDefaultAsync(c => c.RestaurantUnitId == unitId, token);
            var isUpdate = existing is not null;
            // The previous identity is captured before its fields are overwritten, so the audit
            // row holds both old and new values.
            var before = existing is null ? null : Audited(existing);

            // A unit has at most one certificate row; uploading again replaces the same row,
            // keeping its Id and CreatedAt.
            existing ??= new FiscalCertificate
            {
                Id = Guid.CreateVersion7(),
                OrganizationId = _tenant.OrganizationId,
                RestaurantUnitId = unitId,
                CreatedAt = _time.GetUtcNow(),
            };

            existing.SubjectName = info.SubjectName;
            existing.SubjectCnpj = info.Cnpj;
            existing.Thumbprint = info.Thumbprint;
            existing.NotBefore = info.NotBefore;
            existing.NotAfter = info.NotAfter;
            existing.ProtectedPfx = Protector.Protect(pfx);
            // The password is protected separately so the body can be reopened later without
            // asking for it again.
            existing.ProtectedPassword = Protector.Protect(System.Text.Encoding.UTF8.GetBytes(request.Password));
            existing.UpdatedAt = _time.GetUtcNow();

            // Only a new entity is added; an existing one is already tracked and its changes are
            // saved by the unit of work.
            if (!isUpdate)
            {
                _db.FiscalCertificates.Add(existing);
            }

            // The material itself is never part of an audit row; only the identity and validity
            // window are, which is enough to answer "who replaced the certificate, and when".
            _audit.Record("CREDENTIAL_CHANGE", Aggregate, existing.Id, null, before, Audited(existing));

            return ToResponse(existing);
        }, ct);
    }

    public Task RemoveAsync(CancellationToken ct)
    {
        return _unitOfWork.RunAsync(async token =>
        {
            var unitId = _tenant.UnitId;
            // Removing when there is no certificate raises not found instead of succeeding
            // silently.
            var existing = await _db.FiscalCertificates.FirstOrDefaultAsync(c => c.RestaurantUnitId == unitId, token)
                ?? throw NotFoundException.Of("Certificado", unitId);
            _tenant.RequireSameOrganization(existing.OrganizationId);

            // A removed certificate is a lost signing credential. Its identity is recorded before
            // the delete so "who took it off, and what was it" is not lost with the row.
            _audit.Record("CREDENTIAL_CHANGE", Aggregate, existing.Id, null, Audited(existing), new { Removed = true });

            _db.FiscalCertificates.Remove(existing);
            // The returned value only satisfies RunAsync's result type.
            return true;
        }, ct);
    }

    /// <summary>What the unit's certificate currently is, if any, without opening its material.</summary>
    public Task<FiscalCertificate?> InfoAsync(FiscalProfile profile, CancellationToken ct) =>
        _db.FiscalCertificates.AsNoTracking().FirstOrDefaultAsync(
            c => c.OrganizationId == profile.OrganizationId && c.RestaurantUnitId == profile.RestaurantUnitId, ct);

    /// <summary>
    /// The certificate for signing, or <c>null</c> when none is configured.
    ///
    /// The stored key is unprotected here and nowhere else. A failure to open what was protected
    /// with this server's keys is a real operational state (keys rotated, restored from another
    /// server) and something the user has to act on with a message that names it, rather than a 500.
    /// </summary>
    public async Task<System.Security.Cryptography.X509Certificates.X509Certificate2?> OpenAsync(
        FiscalProfile profile,
        CancellationToken ct)
    {
        var certificate = await InfoAsync(profile, ct);
        if (certificate is null)
        {
            return null;
        }

        byte[] pfx;
        string password;
        try
        {
            // Both values must be unprotected; a failure in either one gives the same user-facing
            // error.
            pfx = Protector.Unprotect(certificate.ProtectedPfx);
            password = System.Text.Encoding.UTF8.GetString(Protector.Unprotect(certificate.ProtectedPassword));
        }
        catch (System.Security.Cryptography.CryptographicException)
        {
            throw new BusinessRuleException(
                "certificate_unreadable",
                "O certificado guardado não pode mais ser lido neste servidor (as chaves de proteção mudaram). Envie o certificado de novo.");
        }

        // The decrypted password lives in memory only long enough to load the key.
        return A1Certificate.Load(pfx, password);
    }

    public FiscalCertificateResponse ToResponse(FiscalCertificate c) => new(
        c.SubjectName,
        c.SubjectCnpj,
        c.Thumbprint,
        c.NotBefore,
        c.NotAfter,
        DaysLeft(c, _time.GetUtcNow()),
        c.UpdatedAt);

    /// <summary>Days until the certificate expires, rounded toward the side that should warn earlier.</summary>
    public static int DaysLeft(FiscalCertificate certificate, DateTimeOffset now) =>
        (int)Math.Floor((certificate.NotAfter - now).TotalDays);

    /// <summary>
    /// What is written to the audit row: CNPJ, fingerprint and validity window. The certificate
    /// body or its password are never placed here.
    /// </summary>
    private static object Audited(FiscalCertificate c) => new
    {
        c.SubjectCnpj,
        c.Thumbprint,
        c.NotBefore,
        c.NotAfter,
    };

    private static byte[] Decode(string base64)
    {
        try
        {
            // Malformed base64 is reported with the same invalid-certificate message as a bad
            // file, not a format error.
            return Convert.FromBase64String(base64);
        }
        catch (FormatException)
        {
            throw new BusinessRuleException("certificate_invalid", "O arquivo enviado não é um certificado A1 (.pfx) válido.");
        }
    }
}
