/*
 * Keeps each restaurant unit's fiscal profile and per-product tax data, turns closed bills into
 * numbered fiscal documents, and sends them for issuing or cancellation through an issuer router.
 * Writes run inside unitOfWork.RunAsync and record an audit entry. Reads load untracked entities
 * and check that they belong to the caller's organization, and documents are also checked against
 * the unit. A bill produces a document only when its unit has a usable profile: RecordForBillAsync
 * stages a Pending document with a serialized sale and advances the profile's NextNumber.
 * IssueAsync later transmits that document, applies the outcome and queues a printed receipt once
 * it is authorized. Gaps from the license, the profile and the issuer are gathered into one
 * blocker list, which both holds back transmission and is shown in the profile response.
 */
using Microsoft.EntityFrameworkCore;
using Solretor.Api.Infrastructure;
using Solretor.Api.Modules.Billing;
using Solretor.Api.Modules.Licensing;
using Solretor.Api.Modules.Menu;
using Solretor.Api.Modules.Payments;
using Solretor.Api.Modules.Printing;
using Solretor.Api.Shared;
using Solretor.Contracts;
using Solretor.ServiceDefaults;

namespace Solretor.Api.Modules.Fiscal;

/// <summary>
/// Most methods take the current unit from the injected TenantContext; RecordForBillAsync uses the
/// bill's own unit instead.
/// </summary>
public sealed class FiscalService
{
    private MesaDbContext db;
    private TenantContext tenant;
    private UnitOfWork unitOfWork;
    private AuditWriter audit;
    private PrintQueue print;
    private FiscalIssuerRouter issuer;
    private ModuleGate modules;
    private TimeProvider time;

    /// <summary>
    /// Entity name used both for the audit records and as the aggregate type the print queue links
    /// the receipt to.
    /// </summary>
    private const string Aggregate = "FiscalDocument";

    public FiscalService(
        MesaDbContext db,
        TenantContext tenant,
        UnitOfWork unitOfWork,
        AuditWriter audit,
        PrintQueue print,
        FiscalIssuerRouter issuer,
        ModuleGate modules,
        TimeProvider time)
    {
        this.db = db;
        this.tenant = tenant;
        this.unitOfWork = unitOfWork;
        this.audit = audit;
        this.print = print;
        this.issuer = issuer;
        this.modules = modules;
        this.time = time;
    }

    /// <summary>
    /// Returns null when the unit has no profile yet. Reading needs no license, and the response
    /// still lists blockers so the client can show what is missing.
    /// </summary>
    public async Task<FiscalProfileResponse?> GetProfileAsync(CancellationToken ct)
    {
        var profile = await LoadProfileAsync(tenant.UnitId, tracked: false, ct);
        return profile is null ? null : await ToResponseAsync(profile, ct);
    }

    /// <summary>
    /// Creates the unit's profile on the first save and updates it afterwards. The environment,
    /// licensing and series rules are checked before any field is copied. Required text is trimmed,
    /// optional text goes through Blank, and numeric identifiers go through Digits.
    /// </summary>
    public Task<FiscalProfileResponse> SaveProfileAsync(FiscalProfileRequest request, CancellationToken ct) =>
        unitOfWork.RunAsync<FiscalProfileResponse>(async token =>
        {
            if (!FiscalEnvironments.IsValid(request.Environment))
                throw new BusinessRuleException("fiscal_environment_invalid",
                    "Ambiente inválido. Use PRODUCTION ou HOMOLOGATION.");

            // A null Issuer in the request means no change; the assignment further down then keeps
            // the profile's current issuer.
            var chosenIssuer = request.Issuer is null
                ? (FiscalIssuerKind?)null
                : WireEnum.Parse<FiscalIssuerKind>(request.Issuer);
            var unitId = tenant.UnitId;

            var profile = await LoadProfileAsync(unitId, tracked: true, token);
            var creating = profile is null;
            profile ??= new FiscalProfile
            {
                Id = Guid.CreateVersion7(),
                OrganizationId = tenant.OrganizationId,
                RestaurantUnitId = unitId,
                CreatedAt = time.GetUtcNow(),
            };
            // The before-snapshot must be taken here, ahead of the in-place edits below, or the
            // audit entry would show the new values on both sides. A new profile has no
            // before-state.
            var before = creating ? null : Audited(profile);

            // Choosing a different issuer needs the fiscal license; keeping the one
            // already configured does not.
            if (chosenIssuer is { } kind && kind != FiscalIssuerKind.None && kind != profile.Issuer)
                modules.EnsureLicensed("fiscal-nfce");

            // The series may only change while nothing has been issued in this unit.
            if (creating is false && request.Series != profile.Series)
            {
                // Any document of this unit counts, whatever its status, including Pending or
                // Cancelled ones.
                var issued = await db.FiscalDocuments
                    .AnyAsync(d => d.RestaurantUnitId == unitId, token);
                if (issued)
                    throw new BusinessRuleException("fiscal_series_in_use",
                        "A série não pode mudar depois que documentos já foram emitidos nesta unidade.");
            }

            // Digits keeps only ASCII digits, so a formatted value such as "12.345-678" is stored
            // as "12345678".
            profile.Cnpj = Digits(request.Cnpj);
            profile.StateRegistration = request.StateRegistration.Trim();
            profile.CityRegistration = Blank(request.CityRegistration);
            profile.LegalName = request.LegalName.Trim();
            profile.TradeName = Blank(request.TradeName);
            profile.Street = request.Street.Trim();
            profile.StreetNumber = request.StreetNumber.Trim();
            profile.Complement = Blank(request.Complement);
            profile.District = request.District.Trim();
            profile.CityCode = Digits(request.CityCode);
            profile.CityName = request.CityName.Trim();
            profile.StateCode = request.StateCode.Trim().ToUpperInvariant();
            profile.PostalCode = Digits(request.PostalCode);
            // TaxRegime is stored as a short through a plain cast, and DefaultOrigin below is
            // stored the same way.
            profile.TaxRegime = (short)request.TaxRegime;
            profile.Environment = request.Environment;
            profile.Series = request.Series;
            profile.CscId = Blank(request.CscId);
            // The token is a secret: an empty value means "keep the one already stored",
            // because the API never sends the saved token back down.
            if (!string.IsNullOrWhiteSpace(request.CscToken))
                profile.CscToken = request.CscToken.Trim();
            profile.Enabled = request.Enabled;
            // Each Default* field keeps its stored value when the request sends null, so a client
            // may omit them. On creation, that stored value is whatever the new entity starts
            // with.
            profile.DefaultNcm = request.DefaultNcm ?? profile.DefaultNcm;
            profile.DefaultCfop = request.DefaultCfop ?? profile.DefaultCfop;
            profile.DefaultOrigin = (short)(request.DefaultOrigin ?? profile.DefaultOrigin);
            profile.DefaultTaxCode = request.DefaultTaxCode ?? profile.DefaultTaxCode;
            profile.DefaultCommercialUnit = request.DefaultCommercialUnit ?? profile.DefaultCommercialUnit;
            profile.Issuer = chosenIssuer ?? profile.Issuer;
            profile.UpdatedAt = time.GetUtcNow();

            // Only a new profile is added. An existing one was loaded with tracked: true, so its
            // edits are picked up without an explicit update call.
            if (creating) db.FiscalProfiles.Add(profile);

            // The after-state comes from Audited, which records only whether a CSC token is set,
            // never the token itself.
            audit.Record(creating ? "CREATE" : "UPDATE", "FiscalProfile", profile.Id,
                before: before, after: Audited(profile));
            // The response runs BlockersAsync on the saved values, so the caller sees at once what
            // still prevents issuing.
            return await ToResponseAsync(profile, token);
        }, ct);

    /// <summary>
    /// The per-product tax data, with the profile's defaults filled in. Reads work
    /// without the module, exactly like the profile.
    /// </summary>
    public async Task<ProductTaxResponse> GetProductTaxAsync(Guid productId, CancellationToken ct)
    {
        // A missing product throws not-found. A missing profile is allowed and only leaves out the
        // defaults in ToResponse.
        var product = await LoadProductAsync(productId, tracked: false, ct);
        var profile = await LoadProfileAsync(tenant.UnitId, tracked: false, ct);
        return ToResponse(product, profile);
    }

    public Task<ProductTaxResponse> SaveProductTaxAsync(Guid productId, ProductTaxRequest request, CancellationToken ct) =>
        unitOfWork.RunAsync<ProductTaxResponse>(async token =>
        {
            // The before and after objects list the same six tax fields, so the audit entry
            // compares like with like.
            var product = await LoadProductAsync(productId, tracked: true, token);
            var before = new
            {
                product.Ncm,
                product.Cest,
                product.Cfop,
                product.Origin,
                product.TaxCode,
                product.CommercialUnit
            };
            // Blank turns empty or whitespace input into null, which means "use the profile
            // default". For example, an Ncm of "  " is stored as null and reported back with the
            // profile's DefaultNcm.
            product.Ncm = Blank(request.Ncm);
            product.Cest = Blank(request.Cest);
            product.Cfop = Blank(request.Cfop);
            // A null Origin in the request likewise clears the product's own origin.
            product.Origin = request.Origin is { } origin ? (short)origin : null;
            product.TaxCode = Blank(request.TaxCode);
            product.CommercialUnit = Blank(request.CommercialUnit);
            product.UpdatedAt = time.GetUtcNow();
            audit.Record("UPDATE", "Product", product.Id,
                before: before,
                after: new
                {
                    product.Ncm,
                    product.Cest,
                    product.Cfop,
                    product.Origin,
                    product.TaxCode,
                    product.CommercialUnit
                });
            // The profile is reloaded only to fill in the effective values of the response.
            var profile = await LoadProfileAsync(tenant.UnitId, tracked: false, token);
            return ToResponse(product, profile);
        }, ct);

    /// <summary>
    /// Records the fiscal document for a bill that just closed. Never throws for
    /// "not configured" - that is the common case and must not fail an invoice.
    /// </summary>
    public async Task<FiscalDocument?> RecordForBillAsync(Bill bill, CancellationToken ct)
    {
        // The unit comes from the bill itself, not from the tenant context.
        var unitId = bill.RestaurantUnitId;
        // This query is tracked, so the NextNumber increment below is saved together with the new
        // document. Nothing in this method saves; both changes persist with the caller's save.
        var profile = await db.FiscalProfiles
            .FirstOrDefaultAsync(p => p.RestaurantUnitId == unitId, ct);
        // A missing profile, profile gaps or a license gap all return null instead of throwing, so
        // closing a bill never fails on fiscal setup. Issuer blockers are not checked here; they
        // only hold back IssueAsync.
        if (profile is null || profile.Blockers().Count > 0) return null;
        if (LicenseBlocker(profile) is not null) return null;

        // The number is read from NextNumber before it is bumped. For example, NextNumber 41 gives
        // this document number 41 and leaves 42 for the next bill.
        var document = new FiscalDocument
        {
            Id = Guid.CreateVersion7(),
            OrganizationId = bill.OrganizationId,
            RestaurantUnitId = unitId,
            BillId = bill.Id,
            Series = profile.Series,
            Number = profile.NextNumber,
            Environment = profile.Environment,
            Status = FiscalDocumentStatus.Pending,
            Payload = MesaJson.Serialize(await SalePayloadAsync(bill, profile, ct)),
            CreatedAt = time.GetUtcNow(),
        };
        profile.NextNumber++;
        db.FiscalDocuments.Add(document);
        Telemetry.FiscalDocumentsRecorded.Add(1);
        return document;
    }

    /// <summary>
    /// The sale stored with the document: the bill's items with their tax data, falling
    /// back to the profile's defaults, and the bill's payments that were not voided.
    /// </summary>
    private async Task<object> SalePayloadAsync(Bill bill, FiscalProfile profile, CancellationToken ct)
    {
        var unitId = bill.RestaurantUnitId;
        // The inner join yields only lines whose product exists. Ordering by creation time, with
        // Id as tie-breaker, keeps item numbers stable when two lines share a timestamp.
        var rows = await db.BillLines
            .Where(l => l.BillId == bill.Id)
            .OrderBy(l => l.CreatedAt).ThenBy(l => l.Id)
            .Join(
                db.Products,
                line => line.ProductId,
                product => product.Id,
                (line, product) => new { Line = line, Product = product })
            .ToListAsync(ct);

        // Voided payments are left out, so their charges are never looked up.
        var payments = await db.Payments
            .Where(p => p.BillId == bill.Id && p.VoidedAt == null)
            .ToListAsync(ct);

        // The charge ids are gathered first so the charge lookup is a single query. With no
        // charges the set stays empty, and no payment is marked bank-credited.
        var chargeIds = payments.Where(p => p.PaymentChargeId is not null)
            .Select(p => p.PaymentChargeId!.Value).ToList();

        // Holds the ids of charges from any provider other than Manual.
        var bankBacked = new HashSet<Guid>(await db.PaymentCharges
            .Where(c => chargeIds.Contains(c.Id) && c.Provider != PixProvider.Manual)
            .Select(c => c.Id)
            .ToListAsync(ct));

        // Item numbers start at 1 and follow the join order above. Each tax field falls back to
        // the profile default except cest, which has no default and may stay null.
        var items = rows.Select((row, index) => new
        {
            number = index + 1,
            code = row.Product.Sku,
            name = row.Line.Description,
            quantity = row.Line.Quantity,
            unitPriceCents = row.Line.UnitPriceCents,
            totalCents = row.Line.TotalCents,
            discountCents = row.Line.DiscountCents,
            ncm = row.Product.Ncm ?? profile.DefaultNcm,
            cest = row.Product.Cest,
            cfop = row.Product.Cfop ?? profile.DefaultCfop,
            origin = row.Product.Origin ?? profile.DefaultOrigin,
            taxCode = row.Product.TaxCode ?? profile.DefaultTaxCode,
            commercialUnit = row.Product.CommercialUnit ?? profile.DefaultCommercialUnit,
        }).ToList();

        // The amount is each payment's NetCents.
        object payment(Payment p) => new
        {
            method = WireEnum.ToWire(p.Method),
            amountCents = p.NetCents,
            integrated = p.Integrated,
            cardBrand = p.CardBrand,
            authorizationCode = p.AuthorizationCode,
            acquirerCnpj = p.AcquirerCnpj,
            terminalId = p.TerminalId,
            // What marks a bank-credited PIX is not the method alone but the charge
            // behind it.
            bankCredited = p.Method == PaymentMethod.Pix
                && p.PaymentChargeId is { } chargeId
                && bankBacked.Contains(chargeId),
        };

        // totalCents is the bill's own total, not a sum of the items or payments.
        return new
        {
            items,
            payments = payments.Select(payment),
            totalCents = bill.TotalCents,
            product = "PDV",
        };
    }

    /// <summary>
    /// Filters by status only when the text parses as a FiscalDocumentStatus; null or unknown text
    /// lists every status.
    /// </summary>
    public async Task<IReadOnlyList<FiscalDocumentResponse>> ListAsync(
        string? status, int? limit, CancellationToken ct)
    {
        var unitId = tenant.UnitId;
        var query = db.FiscalDocuments.AsNoTracking().Where(d => d.RestaurantUnitId == unitId);
        if (WireEnum.TryParse<FiscalDocumentStatus>(status, out var wanted))
            query = query.Where(d => d.Status == wanted);
        // The limit is clamped to 1..200 with 50 as the default: null gives 50, 0 gives 1 and 500
        // gives 200. Newest documents come first.
        var documents = await query.OrderByDescending(d => d.CreatedAt)
            .Take(Math.Clamp(limit ?? 50, 1, 200))
            .ToListAsync(ct);
        return documents.Select(ToResponse).ToList();
    }

    /// <summary>
    /// A missing document throws not-found rather than returning null.
    /// </summary>
    public async Task<FiscalDocumentResponse> GetAsync(Guid documentId, CancellationToken ct)
        => ToResponse(await LoadDocumentAsync(documentId, tracked: false, ct));

    /// <summary>
    /// (Re)attempts transmission. An authorized or cancelled document is refused; every
    /// attempt is counted on the document.
    /// </summary>
    public Task<FiscalDocumentResponse> IssueAsync(Guid documentId, CancellationToken ct) =>
        unitOfWork.RunAsync<FiscalDocumentResponse>(async token =>
        {
            // Only Authorized and Cancelled are refused, so every other status, such as Pending or
            // Contingency, can be retried.
            var document = await LoadDocumentAsync(documentId, tracked: true, token);
            if (document.Status is FiscalDocumentStatus.Authorized or FiscalDocumentStatus.Cancelled)
                throw new ConflictException("fiscal_document_settled",
                    "Este documento já foi autorizado ou cancelado; não há o que reprocessar.");

            // Loads the profile of the document's unit, which LoadDocumentAsync has already
            // required to be the current unit.
            var profile = await LoadProfileAsync(document.RestaurantUnitId, tracked: false, token)
                ?? throw new BusinessRuleException("fiscal_profile_missing",
                    "Esta unidade não tem identificação fiscal configurada.");

            // The attempt is counted before the blocker check, so a blocked retry still increments
            // Attempts.
            document.Attempts++;

            IssueOutcome outcome;
            // Blockers are checked again on each attempt, because the profile, license or issuer
            // may have changed since the document was recorded.
            var blockers = await BlockersAsync(profile, token);
            if (blockers.Count == 0)
            {
                outcome = await issuer.IssueAsync(profile, document, token);
            }
            else
            {
                // A blocked attempt leaves the document Pending and stores the blocker messages,
                // joined by spaces, as LastError. The issuer is not called.
                outcome = new IssueOutcome(FiscalDocumentStatus.Pending,
                    Message: string.Join(" ", blockers));
            }

            Apply(document, outcome);

            // Only an Authorized result prints and counts. Contingency copies the keys in Apply
            // but does not queue a receipt here.
            if (document.Status == FiscalDocumentStatus.Authorized)
            {
                // The receipt goes through the same print queue as the other documents.
                await print.EnqueueAsync(document.OrganizationId, document.RestaurantUnitId,
                    PrintDocumentType.FiscalReceipt, null, Aggregate, document.Id,
                    PrintPayload(document, profile), token);
                Telemetry.FiscalDocumentsAuthorized.Add(1);
            }

            // Every attempt is audited, including blocked ones.
            audit.Record("UPDATE", Aggregate, document.Id,
                after: new { status = WireEnum.ToWire(document.Status), document.Attempts, document.LastError });
            return ToResponse(document);
        }, ct);

    /// <summary>Cancels an authorized document through its issuer.</summary>
    public Task<FiscalDocumentResponse> CancelAsync(Guid documentId, string reason, CancellationToken ct) =>
        unitOfWork.RunAsync<FiscalDocumentResponse>(async token =>
        {
            // Only an Authorized document passes, so a document that is already cancelled is
            // refused here too.
            var document = await LoadDocumentAsync(documentId, tracked: true, token);
            if (document.Status != FiscalDocumentStatus.Authorized)
                throw new ConflictException("fiscal_document_not_authorized",
                    "Só um documento autorizado pode ser cancelado.");

            var profile = await LoadProfileAsync(document.RestaurantUnitId, tracked: false, token)
                ?? throw new BusinessRuleException("fiscal_profile_missing",
                    "Esta unidade não tem identificação fiscal configurada.");

            // Any status other than Cancelled counts as a refusal, reported with the issuer's
            // message or a default one.
            var outcome = await issuer.CancelAsync(profile, document, reason.Trim(), token);
            if (outcome.Status != FiscalDocumentStatus.Cancelled)
                throw new BusinessRuleException("fiscal_cancel_refused",
                    outcome.Message ?? "A SEFAZ recusou o cancelamento.");

            // The fields are set here directly rather than through Apply. The protocol keeps its
            // old value when the issuer sends none.
            document.Status = FiscalDocumentStatus.Cancelled;
            document.CancelledAt = time.GetUtcNow();
            document.CancelReason = reason.Trim();
            document.Protocol = outcome.Protocol ?? document.Protocol;
            audit.Record("CANCEL", Aggregate, document.Id,
                after: new { reason = document.CancelReason });
            return ToResponse(document);
        }, ct);

    /// <summary>
    /// LastError is always overwritten, so a successful attempt clears an earlier error. Key,
    /// protocol, QR code and XML are copied only for Authorized or Contingency, and each keeps its
    /// old value when the outcome leaves it null.
    /// </summary>
    private static void Apply(FiscalDocument document, IssueOutcome outcome)
    {
        document.LastError = outcome.Message;
        document.Status = outcome.Status;
        if (outcome.Status is FiscalDocumentStatus.Authorized or FiscalDocumentStatus.Contingency)
        {
            document.AccessKey = outcome.Key ?? document.AccessKey;
            document.Protocol = outcome.Protocol ?? document.Protocol;
            document.QrCode = outcome.QrCodeUrl ?? document.QrCode;
            document.Xml = outcome.XmlUrl ?? document.Xml;
        }

        // AuthorizedAt is set only if it is still empty.
        if (outcome.Status == FiscalDocumentStatus.Authorized)
            document.AuthorizedAt ??= DateTimeOffset.UtcNow;
    }

    /// <summary>
    /// Builds the receipt print job from the issuer identity, the document numbering and the stored
    /// sale. The sale is parsed back from Payload so it is embedded as a JSON object rather than as
    /// a quoted string.
    /// </summary>
    private static object PrintPayload(FiscalDocument document, FiscalProfile profile)
    {
        // For example, Street "Rua A", number "10", complement "Sala 2", district "Centro", city
        // "Cidade" and state "SP" give "Rua A, 10 Sala 2 - Centro, Cidade/SP". A blank complement
        // drops its leading space as well.
        return new
        {
            issuer = new
            {
                name = profile.LegalName,
                tradeName = profile.TradeName,
                cnpj = profile.Cnpj,
                stateRegistration = profile.StateRegistration,
                address = $"{profile.Street}, {profile.StreetNumber}{(string.IsNullOrWhiteSpace(profile.Complement) ? "" : " " + profile.Complement)} - {profile.District}, {profile.CityName}/{profile.StateCode}",
            },
            model = document.Model,
            series = document.Series,
            number = document.Number,
            accessKey = document.AccessKey,
            protocol = document.Protocol,
            qrCode = document.QrCode,
            environment = document.Environment,
            authorizedAt = document.AuthorizedAt,
            sale = System.Text.Json.JsonDocument.Parse(document.Payload).RootElement,
        };
    }

    /// <summary>
    /// The organization check runs only when a profile is found. A missing profile returns null,
    /// and each caller decides whether that is an error.
    /// </summary>
    private async Task<FiscalProfile?> LoadProfileAsync(Guid unitId, bool tracked, CancellationToken ct)
    {
        var query = tracked ? db.FiscalProfiles : db.FiscalProfiles.AsNoTracking();
        var profile = await query.FirstOrDefaultAsync(p => p.RestaurantUnitId == unitId, ct);
        if (profile is not null) tenant.RequireSameOrganization(profile.OrganizationId);
        return profile;
    }

    /// <summary>
    /// Products are checked against the organization only, not against the unit.
    /// </summary>
    private async Task<Product> LoadProductAsync(Guid productId, bool tracked, CancellationToken ct)
    {
        var query = tracked ? db.Products : db.Products.AsNoTracking();
        var product = await query.FirstOrDefaultAsync(p => p.Id == productId, ct)
            ?? throw NotFoundException.Of("Produto", productId);
        tenant.RequireSameOrganization(product.OrganizationId);
        return product;
    }

    /// <summary>
    /// A document must match both the current organization and the current unit.
    /// </summary>
    private async Task<FiscalDocument> LoadDocumentAsync(Guid documentId, bool tracked, CancellationToken ct)
    {
        var query = tracked ? db.FiscalDocuments : db.FiscalDocuments.AsNoTracking();
        var document = await query.FirstOrDefaultAsync(d => d.Id == documentId, ct)
            ?? throw NotFoundException.Of("Documento fiscal", documentId);
        tenant.RequireSameOrganization(document.OrganizationId);
        tenant.RequireSameUnit(document.RestaurantUnitId);
        return document;
    }

    /// <summary>
    /// Snapshot used for audit entries; the CSC token appears only as the tokenSet flag.
    /// </summary>
    private static object Audited(FiscalProfile profile) => new
    {
        profile.Cnpj,
        profile.StateRegistration,
        profile.LegalName,
        profile.StateCode,
        profile.TaxRegime,
        profile.Environment,
        profile.Series,
        profile.Enabled,
        issuer = WireEnum.ToWire(profile.Issuer),
        tokenSet = !string.IsNullOrWhiteSpace(profile.CscToken),
    };

    /// <summary>
    /// The license gap, the profile's gaps, and what the issuer itself still needs
    /// before it can transmit.
    /// </summary>
    private async Task<IReadOnlyList<string>> BlockersAsync(FiscalProfile p, CancellationToken ct)
    {
        // The license gap comes first, then the profile's own gaps, then the issuer's. Each entry
        // is a message string, and the list is empty when nothing blocks.
        var license = LicenseBlocker(p);
        string[] licenseGaps = license is null ? [] : [license];
        return [..licenseGaps, ..p.Blockers(), ..await issuer.BlockersAsync(p, ct)];
    }

    /// <summary>
    /// Why the license does not allow transmission right now: the module gate, or a
    /// trial that targets production.
    /// </summary>
    private string? LicenseBlocker(FiscalProfile p)
    {
        // The module gate is checked first; only when it passes is a trial restricted to
        // homologation. For example, a trial with Environment "PRODUCTION" gets the trial message,
        // while a trial with "HOMOLOGATION" gets null.
        var gated = modules.Blocker("fiscal-nfce");
        if (gated is not null) return gated;
        return modules.IsTrial && p.Environment == "PRODUCTION"
            ? "Durante o período de teste a NFC-e só é emitida em homologação. "
              + "Para emitir em produção, contrate o módulo de emissão fiscal."
            : null;
    }

    /// <summary>The response carries the issuers actually usable on this instance.</summary>
    private async Task<FiscalProfileResponse> ToResponseAsync(FiscalProfile p, CancellationToken ct)
    {
        // Each profile response also asks the issuer what it still needs, through BlockersAsync.
        var blockers = await BlockersAsync(p, ct);
        return ToResponse(p, blockers, issuer.Available);
    }

    /// <summary>
    /// The CSC token goes out only as a boolean. The chosen issuer and the available issuers are
    /// sent as wire strings.
    /// </summary>
    private static FiscalProfileResponse ToResponse(
        FiscalProfile p,
        IReadOnlyList<string> blockers,
        IReadOnlyList<FiscalIssuerKind> available) => new(
        p.RestaurantUnitId, p.Cnpj, p.StateRegistration, p.CityRegistration, p.LegalName, p.TradeName,
        p.Street, p.StreetNumber, p.Complement, p.District, p.CityCode, p.CityName, p.StateCode,
        p.PostalCode, p.TaxRegime, p.Environment, p.Series, p.NextNumber, p.CscId,
        !string.IsNullOrWhiteSpace(p.CscToken), p.Enabled, p.DefaultNcm, p.DefaultCfop, p.DefaultOrigin,
        p.DefaultTaxCode, p.DefaultCommercialUnit, blockers, WireEnum.ToWire(p.Issuer),
        available.Select(WireEnum.ToWire).ToArray());

    /// <summary>
    /// Returns the product's own values plus effective ones. Each effective value is the product's
    /// value, then the profile default, then a fixed fallback: "" for codes, 0 for origin and "UN"
    /// for the unit. Cest has no effective value.
    /// </summary>
    private static ProductTaxResponse ToResponse(Product product, FiscalProfile? profile) => new(
        product.Id, product.Ncm, product.Cest, product.Cfop, product.Origin, product.TaxCode,
        product.CommercialUnit,
        product.Ncm ?? profile?.DefaultNcm ?? "",
        product.Cfop ?? profile?.DefaultCfop ?? "",
        product.Origin ?? profile?.DefaultOrigin ?? 0,
        product.TaxCode ?? profile?.DefaultTaxCode ?? "",
        product.CommercialUnit ?? profile?.DefaultCommercialUnit ?? "UN");

    /// <summary>
    /// The status goes out as its wire string, and the stored payload and XML are not included.
    /// </summary>
    private static FiscalDocumentResponse ToResponse(FiscalDocument d) => new(
        d.Id, d.BillId, d.Model, d.Series, d.Number, d.Environment, WireEnum.ToWire(d.Status),
        d.AccessKey, d.Protocol, d.QrCode, d.CreatedAt, d.AuthorizedAt, d.CancelledAt,
        d.CancelReason, d.Attempts, d.LastError);

    /// <summary>
    /// Every character except the ASCII digits 0-9 is dropped, so "(11) 2345" becomes "112345".
    /// </summary>
    private static string Digits(string value) => new(value.Where(char.IsAsciiDigit).ToArray());

    /// <summary>
    /// "  Sala 2 " gives "Sala 2", while null, "" and "   " all give null.
    /// </summary>
    private static string? Blank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
