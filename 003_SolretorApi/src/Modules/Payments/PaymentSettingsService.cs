/*
 * Stores and reports each restaurant unit's static Pix receiver (key, merchant name and city) and
 * whether Pix, the card terminal and the Pix bank are ready to take payments. Reads and writes are
 * scoped to the current tenant's unit, except PixReceiverAsync, which takes the unit id as a
 * parameter. UpdateAsync validates, upserts the unit's single row, audits masked before/after
 * values and saves inside one unit of work. ToResponse then merges the module gate's blocker with
 * the Pix, terminal and bank blockers, and each readiness flag comes from those lists.
 */
using Solretor.Api.Infrastructure;
using Solretor.Api.Modules.Licensing;
using Solretor.Api.Shared;
using Solretor.Contracts;
using Solretor.ServiceDefaults;
using Microsoft.EntityFrameworkCore;

namespace Solretor.Api.Modules.Payments;

/// <summary>
/// As chaves de recebimento de um restaurante – o Pix estático do caixa e
/// onde o cartão do cliente da mesa fica. Cada unidade guarda as suas.
///
/// O segredo do adquirente nunca passa aqui: só o nome do integrador e as
/// maquininhas, para a tela mostrar se o caixa está pronto para receber.
/// </summary>
public sealed class PaymentSettingsService(
    MesaDbContext db,
    TenantContext tenant,
    UnitOfWork unitOfWork,
    ICardTerminal terminal,
    IPixBank bank,
    AuditWriter audit,
    ModuleGate modules,
    TimeProvider time)
{
    /// <summary>
    /// Aggregate name that UpdateAsync passes to the audit record.
    /// </summary>
    public const string Aggregate = "PaymentSettings";

    public async Task<PaymentSettingsResponse> GetAsync(CancellationToken ct)
    {
        // A missing row is not an error; ToResponse reports empty fields and a Pix blocker.
        var settings = await db.PaymentSettings.AsNoTracking()
            .FirstOrDefaultAsync(s => s.RestaurantUnitId == tenant.UnitId, ct);
        return ToResponse(settings);
    }

    public Task<PaymentSettingsResponse> UpdateAsync(
        PaymentSettingsRequest request, CancellationToken ct) =>
        unitOfWork.RunAsync(async token =>
        {
            // Name and city are cut to 25 and 15 characters by PixCode.Text, while the key is only
            // trimmed here and normalized later.
            string? pixKey = request.PixKey?.Trim();
            string pixMerchantName = PixCode.Text(request.PixMerchantName ?? "", 25);
            string pixMerchantCity = PixCode.Text(request.PixMerchantCity ?? "", 15);
            string? normalizedKey = null;

            // Filling any one of the three fields requires all three to be valid; leaving all
            // blank skips validation and clears Pix for the unit.
            if (!string.IsNullOrEmpty(pixKey) || pixMerchantName.Length > 0 || pixMerchantCity.Length > 0)
            {
                (normalizedKey, string? keyError) = PixCode.NormalizeKey(pixKey);
                if (keyError is not null)
                {
                    throw new BusinessRuleException("pix_key_invalid", keyError);
                }

                if (pixMerchantName.Length == 0)
                {
                    throw new BusinessRuleException(
                        "pix_merchant_name_required", "Informe o nome do recebedor, como o banco o mostra.");
                }

                if (pixMerchantCity.Length == 0)
                {
                    throw new BusinessRuleException(
                        "pix_merchant_city_required", "Informe a cidade do recebedor.");
                }
            }

            PaymentSettings? settings = await db.PaymentSettings.FirstOrDefaultAsync(
                s => s.RestaurantUnitId == tenant.UnitId, token);

            // The snapshot is taken before any field changes, and the key is masked so the audit
            // log never holds it in full.
            object? before = settings is null
                ? null
                : new { PixKey = Sensitive.Mask(settings.PixKey), settings.PixMerchantName, settings.PixMerchantCity };

            if (settings is null)
            {
                // The first save for a unit creates its row with a version 7 Guid, which is
                // time-ordered.
                settings = new PaymentSettings
                {
                    Id = Guid.CreateVersion7(),
                    OrganizationId = tenant.OrganizationId,
                    RestaurantUnitId = tenant.UnitId,
                };
                db.PaymentSettings.Add(settings);
            }

            settings.PixKey = normalizedKey;
            // Name and city are kept only alongside a key, so the three fields are either all set
            // or all null.
            settings.PixMerchantName = normalizedKey is null ? null : pixMerchantName;
            settings.PixMerchantCity = normalizedKey is null ? null : pixMerchantCity;
            settings.UpdatedAt = time.GetUtcNow();

            // The audit entry is recorded before SaveChangesAsync, so both are persisted in the
            // same unit of work.
            audit.Record("UPDATE", Aggregate, settings.Id, null, before,
                new { PixKey = Sensitive.Mask(settings.PixKey), settings.PixMerchantName, settings.PixMerchantCity });
            await db.SaveChangesAsync(token);
            return ToResponse(settings);
        }, ct);

    /// <summary>
    /// Recebedor do Pix estático da unidade, ou <c>null</c> se a chave e o
    /// nome do recebedor ainda não foram cadastrados – aí o pagamento via
    /// Pix não é oferecido.
    /// </summary>
    public async Task<PixReceiver?> PixReceiverAsync(Guid unitId, CancellationToken ct)
    {
        PaymentSettings? settings = await db.PaymentSettings.AsNoTracking()
            .FirstOrDefaultAsync(s => s.RestaurantUnitId == unitId, ct);
        // All three fields must be present. A row whose key was cleared yields null, and Pix is
        // not offered.
        return settings is { PixKey: not null, PixMerchantName: not null, PixMerchantCity: not null }
            ? new PixReceiver(settings.PixKey, settings.PixMerchantName, settings.PixMerchantCity)
            : null;
    }

    private PaymentSettingsResponse ToResponse(PaymentSettings? settings)
    {
        // A blocked "cobranca-integrada" module puts its message at the head of all three blocker
        // lists. For example, if the module is blocked and there is no key, pixBlockers has two
        // entries and PixReady is false.
        string? cardBlocker = modules.Blocker("cobranca-integrada");
        IReadOnlyList<string> cardIds = cardBlocker is null ? [] : [cardBlocker];
        IReadOnlyList<string> pixIds = PixBlockers(settings);

        IReadOnlyList<string> pixBlockers = [.. cardIds, .. pixIds];
        IReadOnlyList<string> terminalBlockers = [.. cardIds, .. terminal.Blockers()];
        IReadOnlyList<string> bankBlockers = [.. cardIds, .. bank.Blockers()];

        return new PaymentSettingsResponse(
            PixKey: settings?.PixKey,
            PixMerchantName: settings?.PixMerchantName,
            PixMerchantCity: settings?.PixMerchantCity,
            PixReady: pixBlockers.Count == 0,
            PixBlockers: pixBlockers,
            Terminal: terminal.Provider?.ToWire(),
            TerminalName: terminal.DisplayName,
            TerminalReady: cardIds.Count == 0 && terminal.IsReady(),
            TerminalBlockers: terminalBlockers,
            PixBank: bank.Provider?.ToWire(),
            PixBankName: bank.DisplayName,
            PixBankReady: cardIds.Count == 0 && bank.IsReady(),
            bankBlockers,
            TerminalDevices: [.. terminal.Devices.Select(d => new TerminalDeviceResponse(d.Serial, d.Name))]);
    }

    /// <summary>
    /// O que impede o Pix estático da unidade de aparecer para o cliente –
    /// vazia quando a chave e o nome do recebedor estão cadastrados.
    /// </summary>
    public static IReadOnlyList<string> PixBlockers(PaymentSettings? settings) =>
        settings?.PixKey is not null
            ? []
            : ["Cadastre a chave Pix da unidade, o nome e a cidade do recebedor em Gestão › Operação › Pix e maquininha."];
}
