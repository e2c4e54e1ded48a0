using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Solretor.ServiceDefaults;

namespace Solretor.Api.Modules.Fiscal;

/// <summary>
/// Reads an ICP-Brasil A1 certificate (e-CNPJ, a .pfx with its private key). Only this type turns
/// the file and its password into a certificate; a file that does not open, has no key or names
/// no company is refused with a message the user can act on.
/// </summary>
public static class A1Certificate
{
    /// <summary>ICP-Brasil otherName in the subject alternative name that carries the company's CNPJ.</summary>
    private const string CnpjOid = "2.16.76.1.3.3";

    /// <summary>The identity and validity window of an A1, read without keeping its key.</summary>
    public sealed record Info(string SubjectName, string Cnpj, string Thumbprint, DateTimeOffset NotBefore, DateTimeOffset NotAfter);

    /// <summary>
    /// Opens the file to describe it. An expired certificate is refused: it could sign nothing.
    /// </summary>
    public static Info Read(byte[] pfx, string password, DateTimeOffset now)
    {
        using var certificate = Load(pfx, password);
        var cnpj = CnpjOf(certificate)
            ?? throw new BusinessRuleException("certificate_not_ecnpj",
                "Este certificado não é um e-CNPJ: ele não traz o CNPJ da empresa.");
        var notAfter = new DateTimeOffset(certificate.NotAfter.ToUniversalTime(), TimeSpan.Zero);
        if (notAfter <= now)
            throw new BusinessRuleException("certificate_expired",
                $"Este certificado venceu em {notAfter:dd/MM/yyyy}. Envie o certificado renovado.");

        return new Info(
            NameOf(certificate),
            cnpj,
            certificate.Thumbprint,
            new DateTimeOffset(certificate.NotBefore.ToUniversalTime(), TimeSpan.Zero),
            notAfter);
    }

    /// <summary>The certificate with its private key, for signing. The key is not persisted anywhere.</summary>
    public static X509Certificate2 Load(byte[] pfx, string password)
    {
        X509Certificate2 certificate;
        try
        {
            certificate = X509CertificateLoader.LoadPkcs12(pfx, password, X509KeyStorageFlags.EphemeralKeySet);
        }
        catch (CryptographicException)
        {
            // A wrong password and a file that is not PKCS#12 fail the same way.
            throw new BusinessRuleException("certificate_invalid",
                "Não foi possível abrir o certificado: confira o arquivo .pfx e a senha.");
        }

        if (!certificate.HasPrivateKey)
        {
            certificate.Dispose();
            throw new BusinessRuleException("certificate_invalid",
                "O arquivo enviado não traz a chave privada: envie o certificado A1 (.pfx) completo.");
        }

        return certificate;
    }

    /// <summary>
    /// The CNPJ from the ICP-Brasil otherName of the subject alternative name; older certificates
    /// only carry it after a colon in the common name ("RAZAO SOCIAL:12345678000199").
    /// </summary>
    private static string? CnpjOf(X509Certificate2 certificate)
    {
        foreach (var extension in certificate.Extensions)
        {
            if (extension.Oid?.Value != "2.5.29.17") continue;
            try
            {
                var names = new AsnReader(extension.RawData, AsnEncodingRules.DER).ReadSequence();
                while (names.HasData)
                {
                    // otherName is [0] IMPLICIT SEQUENCE { type-id OID, value [0] EXPLICIT ANY }.
                    var tag = names.PeekTag();
                    if (tag != new Asn1Tag(TagClass.ContextSpecific, 0, isConstructed: true))
                    {
                        names.ReadEncodedValue();
                        continue;
                    }

                    var otherName = names.ReadSequence(tag);
                    var type = otherName.ReadObjectIdentifier();
                    var value = otherName.ReadSequence(new Asn1Tag(TagClass.ContextSpecific, 0, isConstructed: true));
                    if (type != CnpjOid) continue;
                    var digits = Digits(ReadText(value));
                    if (digits.Length == 14) return digits;
                }
            }
            catch (AsnContentException)
            {
                // A malformed extension is read as carrying no CNPJ; the common name is tried next.
            }
        }

        var common = certificate.GetNameInfo(X509NameType.SimpleName, forIssuer: false);
        var colon = common.LastIndexOf(':');
        var tail = colon < 0 ? "" : Digits(common[(colon + 1)..]);
        return tail.Length == 14 ? tail : null;
    }

    private static string ReadText(AsnReader value)
    {
        var tag = value.PeekTag();
        if (tag.HasSameClassAndValue(Asn1Tag.PrimitiveOctetString))
            return System.Text.Encoding.ASCII.GetString(value.ReadOctetString());
        if (tag.HasSameClassAndValue(new Asn1Tag(UniversalTagNumber.UTF8String)))
            return value.ReadCharacterString(UniversalTagNumber.UTF8String);
        if (tag.HasSameClassAndValue(new Asn1Tag(UniversalTagNumber.IA5String)))
            return value.ReadCharacterString(UniversalTagNumber.IA5String);
        return value.ReadCharacterString(UniversalTagNumber.PrintableString);
    }

    /// <summary>The company name: the common name without the CNPJ suffix.</summary>
    private static string NameOf(X509Certificate2 certificate)
    {
        var common = certificate.GetNameInfo(X509NameType.SimpleName, forIssuer: false);
        var colon = common.LastIndexOf(':');
        return colon < 0 ? common : common[..colon];
    }

    private static string Digits(string value) => new(value.Where(char.IsAsciiDigit).ToArray());
}
