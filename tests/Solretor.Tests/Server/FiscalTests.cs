/*
 * Drives fiscal issuing against a local Focus service that FiscalServer starts on loopback and
 * points the server at through settings. Each test sets a fiscal profile, and some also upload a
 * generated A1 certificate. Tests then sell through SaleFlow and issue the resulting fiscal
 * document, checking its status, attempts, last error and print job. Pfx builds certificates with
 * or without a CNPJ in the alternative name, so each upload check can be hit on its own.
 */
using System.Formats.Asn1;
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Solretor.Contracts;
using Solretor.StandIns;

namespace Solretor.Tests.Server;

/// <summary>The server with its Focus NFe issuer pointed at the stand-in on loopback.</summary>
public sealed class FiscalServer : ServerFixture
{
    public const string FocusToken = "token-focus-teste";
    private WebApplication focus = null!;

    /// <summary>
    /// Settings are read while the base fixture starts, so the local service must already be
    /// running for its bound URL to exist.
    /// </summary>
    protected override IEnumerable<string> Settings =>
        [$"Solretor:Fiscal:Focus:BaseAddress={focus.Urls.First()}/", $"Solretor:Fiscal:Focus:Token={FocusToken}"];

    public override async Task InitializeAsync()
    {
        // Port 0 lets the operating system pick a free port. The service has to start before
        // base.InitializeAsync, which reads Settings.
        focus = FocusNfe.Create("http://127.0.0.1:0", FocusToken);
        await focus.StartAsync();
        await base.InitializeAsync();
    }

    public override async Task DisposeAsync()
    {
        // The server is disposed first, so it stops before the service it calls.
        await base.DisposeAsync();
        await focus.DisposeAsync();
    }
}

public class FiscalTests(FiscalServer server) : IClassFixture<FiscalServer>
{
    /// <summary>
    /// The same CNPJ goes into the profile and into the certificates, and the acceptance checks
    /// below depend on that match.
    /// </summary>
    private const string Cnpj = "11222333000181";

    [Fact]
    public async Task A18_a_closed_bill_gets_an_nfce_through_focus_and_waits_with_the_direct_issuer()
    {
        var owner = await server.SignInAsync();
        Assert.Empty((await owner.PutFor<FiscalProfileResponse>("fiscal/profile", Profile(FiscalIssuers.Focus))).Blockers);
        var a1 = new UploadFiscalCertificateRequest(Pfx(Cnpj, "senha-a1"), "senha-a1");
        var certificate = await owner.PutFor<FiscalCertificateResponse>("fiscal/certificate", a1);
        Assert.Equal(Cnpj, certificate.SubjectCnpj);
        Assert.Equal(certificate.Thumbprint, (await owner.GetFromJsonAsync<FiscalCertificateResponse>("api/v1/fiscal/certificate"))!.Thumbprint);

        await SaleFlow.OpenCashAsync(owner);
        var document = await DocumentOfAsync(owner, await SaleFlow.SellAsync(owner, 4_500));
        Assert.Equal(FiscalStatuses.Pending, document.Status);
        var issued = await owner.PostFor<FiscalDocumentResponse>($"fiscal/documents/{document.Id}/issue");

        Assert.Equal(FiscalStatuses.Authorized, issued.Status);
        // Dropping the "NFe" prefix leaves the 44 digits. Positions 6 to 33 must hold the CNPJ,
        // "65001" and the document number padded to nine digits: 14 + 5 + 9 = 28 characters.
        var key = issued.AccessKey[3..];
        Assert.Matches("^NFe[0-9]{44}$", issued.AccessKey);
        Assert.Equal($"{Cnpj}65001{document.Number:D9}", key[6..34]);
        // Authorization queues a receipt print job for this document, and its payload contains the
        // key.
        Assert.Contains((await owner.GetFromJsonAsync<List<PrintJobResponse>>("api/v1/print-jobs"))!, j => j.DocumentType == "FISCAL_RECEIPT" && j.ReferenceId == document.Id && j.Payload.Contains(key));

        var direct = await owner.PutFor<FiscalProfileResponse>("fiscal/profile", Profile(FiscalIssuers.Direct));
        // Switching to the direct issuer leaves exactly one blocker. An issue attempt then stays
        // pending after one attempt, with that blocker as its error.
        var waiting = Assert.Single(direct.Blockers);
        var other = await DocumentOfAsync(owner, await SaleFlow.SellAsync(owner, 3_000));
        var pending = await owner.PostFor<FiscalDocumentResponse>($"fiscal/documents/{other.Id}/issue");
        Assert.Equal((FiscalStatuses.Pending, 1, waiting), (pending.Status, pending.Attempts, pending.LastError));
    }

    [Fact]
    public async Task An_a1_is_taken_only_when_it_opens_names_a_company_and_is_the_units()
    {
        var owner = await server.SignInAsync();
        await owner.PutFor<FiscalProfileResponse>("fiscal/profile", Profile(FiscalIssuers.Focus));
        async Task<string> Refusal(string pfx, string password) =>
            (await owner.PutAsJsonAsync("api/v1/fiscal/certificate", new UploadFiscalCertificateRequest(pfx, password)).RefusedWith(HttpStatusCode.UnprocessableEntity)).Code;

        // Each refusal targets one check: a wrong password, text that is not base64, a certificate
        // with no CNPJ, and one that names a different CNPJ.
        Assert.Equal("certificate_invalid", await Refusal(Pfx(Cnpj, "certa"), "errada"));
        Assert.Equal("certificate_invalid", await Refusal("não é base64", "x"));
        Assert.Equal("certificate_not_ecnpj", await Refusal(Pfx(null, "x"), "x"));
        Assert.Equal("certificate_other_company", await Refusal(Pfx("99888777000100", "x"), "x"));
    }

    [Fact]
    public async Task A_document_focus_rejects_is_issued_again_once_fixed_and_an_authorized_one_is_not()
    {
        var owner = await server.SignInAsync();
        // With tax regime 3 the Focus service rejects the document, and its message is kept as the
        // last error.
        await owner.PutFor<FiscalProfileResponse>("fiscal/profile", Profile(FiscalIssuers.Focus, taxRegime: 3));
        await SaleFlow.OpenCashAsync(owner);
        var document = await DocumentOfAsync(owner, await SaleFlow.SellAsync(owner, 2_000));

        var rejected = await owner.PostFor<FiscalDocumentResponse>($"fiscal/documents/{document.Id}/issue");
        Assert.Equal(FiscalStatuses.Rejected, rejected.Status);
        Assert.Contains("CST do ICMS", rejected.LastError);

        await owner.PutFor<FiscalProfileResponse>("fiscal/profile", Profile(FiscalIssuers.Focus));
        var authorized = await owner.PostFor<FiscalDocumentResponse>($"fiscal/documents/{document.Id}/issue");
        // Once the profile is fixed, issuing the same document again authorizes it on the second
        // attempt and clears the error.
        Assert.Equal((FiscalStatuses.Authorized, 2, null), (authorized.Status, authorized.Attempts, authorized.LastError));
        // An authorized document cannot be issued again, and the series cannot change once a
        // document has used it.
        Assert.Equal("fiscal_document_settled", (await owner.PostAsync($"api/v1/fiscal/documents/{document.Id}/issue", null).RefusedWith(HttpStatusCode.Conflict)).Code);
        var series = Profile(FiscalIssuers.Focus) with { Series = 2 };
        Assert.Equal("fiscal_series_in_use", (await owner.PutAsJsonAsync("api/v1/fiscal/profile", series).RefusedWith(HttpStatusCode.UnprocessableEntity)).Code);
    }

    [Fact]
    public async Task During_the_trial_a_production_profile_records_no_document_and_says_why()
    {
        var owner = await server.SignInAsync();
        // A production environment is blocked during the trial, and the sale then records no
        // fiscal document at all.
        var profile = await owner.PutFor<FiscalProfileResponse>("fiscal/profile", Profile(FiscalIssuers.Focus) with { Environment = "PRODUCTION" });
        Assert.Contains(profile.Blockers, b => b.Contains("homologação"));
        await SaleFlow.OpenCashAsync(owner);
        var bill = await SaleFlow.SellAsync(owner, 1_000);
        var documents = await owner.GetFromJsonAsync<List<FiscalDocumentResponse>>("api/v1/fiscal/documents");
        Assert.DoesNotContain(documents!, d => d.BillId == bill.Id);
    }

    [Fact]
    public async Task Fiscal_routes_need_fiscal_manage()
    {
        var owner = await server.SignInAsync();
        // A kitchen staff member lacks the fiscal manage permission and gets 403.
        var kitchen = await SaleFlow.StaffAsync(server, owner, RoleCodes.Kitchen);
        Assert.Equal("access_denied", (await kitchen.GetAsync("api/v1/fiscal/profile").RefusedWith(HttpStatusCode.Forbidden)).Code);
    }

    /// <summary>
    /// Single fails if the sale recorded no fiscal document for the bill, or more than one.
    /// </summary>
    private static async Task<FiscalDocumentResponse> DocumentOfAsync(HttpClient owner, BillResponse bill) =>
        (await owner.GetFromJsonAsync<List<FiscalDocumentResponse>>("api/v1/fiscal/documents"))!.Single(d => d.BillId == bill.Id);

    /// <summary>
    /// Only the issuer and tax regime vary by argument; the other tests change further fields with
    /// a with-expression.
    /// </summary>
    private static FiscalProfileRequest Profile(string issuer, int taxRegime = 1) => new(
        Cnpj, "0620123450010", null, "Bar do Porto Ltda", "Bar do Porto", "Rua da Bahia", "100", null, "Centro",
        "3106200", "Belo Horizonte", "MG", "30160011", taxRegime, "HOMOLOGATION", 1, "000001", "CSC-DE-TESTE-0001", Enabled: true,
        Issuer: issuer);

    /// <summary>A self-signed A1 in base64, with the CNPJ in the ICP-Brasil otherName of its alternative name.</summary>
    private static string Pfx(string? cnpj, string password)
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=BAR DO PORTO LTDA, O=ICP-Brasil", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // With no CNPJ the certificate has no alternative name at all, and the upload refuses it
        // as certificate_not_ecnpj.
        if (cnpj is not null)
        {
            // DER for a GeneralNames sequence with one otherName. It is a constructed [0] holding
            // the type OID, then an explicit [0] around an octet string with the CNPJ in ASCII.
            var names = new AsnWriter(AsnEncodingRules.DER);
            using (names.PushSequence())
            using (names.PushSequence(new Asn1Tag(TagClass.ContextSpecific, 0, isConstructed: true)))
            {
                names.WriteObjectIdentifier("2.16.76.1.3.3");
                using (names.PushSequence(new Asn1Tag(TagClass.ContextSpecific, 0, isConstructed: true)))
                    names.WriteOctetString(Encoding.ASCII.GetBytes(cnpj));
            }
            request.CertificateExtensions.Add(new X509Extension("2.5.29.17", names.Encode(), critical: false));
        }

        // Valid from a day ago to a year ahead, so the certificate is already current when
        // uploaded.
        using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        // Exported as PKCS#12 under the given password and then base64-encoded, as the upload
        // request expects a string.
        return Convert.ToBase64String(certificate.Export(X509ContentType.Pfx, password));
    }
}
