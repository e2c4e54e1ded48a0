/*
 * Administers the restaurant units of the session's tenant, taking the organization, unit and
 * roles from TenantContext rather than from the request. Every write runs inside
 * UnitOfWork.RunAsync and uses the token that it passes in. Each write records an audit entry with
 * AuditWriter. Creation calls SaveChangesAsync itself. The two update methods only change the
 * tracked RestaurantUnit and its UpdatedAt, and never call SaveChangesAsync themselves.
 */
using Microsoft.EntityFrameworkCore;
using Solretor.Api.Infrastructure;
using Solretor.Api.Modules.Licensing;
using Solretor.Api.Shared;
using Solretor.Contracts;
using Solretor.ServiceDefaults;

namespace Solretor.Api.Modules.Tenancy;

public sealed class UnitAdmin(MesaDbContext db, TenantContext tenant, UnitOfWork unitOfWork, AuditWriter audit,
    LicenseService license, TimeProvider time)
{
    /// <summary>
    /// Lists every unit of the session organization, inactive ones included, ordered by name, as an
    /// untracked projection.
    /// </summary>
    public async Task<IReadOnlyList<UnitResponse>> ListAsync(CancellationToken ct)
    {
        // Copying the id into a local lets the query expression capture a plain Guid instead of
        // the tenant object.
        Guid organizationId = tenant.OrganizationId;
        return await db.RestaurantUnits.AsNoTracking()
            .Where(u => u.OrganizationId == organizationId)
            .OrderBy(u => u.Name)
            .Select(u => new UnitResponse(u.Id, u.Slug, u.Name, u.Timezone, u.Currency, u.ServiceFeeRate, u.Active))
            .ToListAsync(ct);
    }

    /// Cria uma unidade na organização da sessão. Só o proprietário; o
    /// número de unidades cabe na licença assinada.
    public Task<UnitResponse> CreateAsync(UnitRequest request, CancellationToken ct)
    {
        return unitOfWork.RunAsync(async token =>
        {
            // The role check is an exact match on the "OWNER" string in the session roles.
            if (!tenant.Roles.Contains("OWNER"))
                throw new ForbiddenOperationException("owner_only", "Só o proprietário cria unidades.");

            // A blank timezone falls back to the default. Any other value is trimmed and must
            // resolve on the host, so an unknown id such as "Nowhere/City" becomes a timezone
            // field violation.
            string timezone = string.IsNullOrWhiteSpace(request.Timezone) ? "America/Sao_Paulo" : request.Timezone.Trim();
            if (!TimeZoneInfo.TryFindSystemTimeZoneById(timezone, out _))
                throw new RequestValidationException([new FieldViolation("timezone", $"Fuso horário desconhecido: {timezone}")]);

            Guid organizationId = tenant.OrganizationId;
            // The limit applies only when the license has a payload and its unit limit is
            // non-null, and only active units are counted. For example, with a limit of 3, three
            // active units block a fourth, but inactive ones do not count.
            if (license.Current.Payload?.Limits.Units is int limit)
            {
                int created = await db.RestaurantUnits.CountAsync(
                    u => u.OrganizationId == organizationId && u.Active, token);
                if (created >= limit)
                    throw new BusinessRuleException("license_unit_limit",
                        $"A licença cobre {limit} unidade(s). Amplie a licença para abrir outra.");
            }

            DateTimeOffset now = time.GetUtcNow();
            // The slug is stored as sent, while the name is trimmed. A currency of " usd " becomes
            // "USD", blank becomes "BRL", and a missing fee becomes 0.1000, which is 10%.
            var unit = new RestaurantUnit
            {
                Id = Guid.CreateVersion7(),
                OrganizationId = organizationId,
                Slug = request.Slug,
                Name = request.Name.Trim(),
                Timezone = timezone,
                Currency = string.IsNullOrWhiteSpace(request.Currency) ? "BRL" : request.Currency.Trim().ToUpperInvariant(),
                ServiceFeeRate = request.ServiceFeeRate ?? 0.1000m,
                CreatedAt = now,
                UpdatedAt = now,
            };
            db.RestaurantUnits.Add(unit);
            // The id is generated client-side, so the audit entry can reference the unit before
            // the save.
            audit.Record("CREATE", nameof(RestaurantUnit), unit.Id, after: new { unit.Slug });
            await db.SaveChangesAsync(token);
            return new UnitResponse(unit.Id, unit.Slug, unit.Name, unit.Timezone, unit.Currency, unit.ServiceFeeRate, unit.Active);
        }, ct);
    }

    /// Os ajustes de operação da unidade da sessão — SLA de preparo, exibição de
    /// valores na mesa, aviso da cozinha e taxa de serviço. Aviso e taxa ausentes
    /// na requisição permanecem.
    public Task<OperationSettingsResponse> UpdateOperationAsync(OperationSettingsRequest request, CancellationToken ct)
    {
        return unitOfWork.RunAsync(async token =>
        {
            // Always edits the session's own unit, and the organization check below rejects a unit
            // from another organization.
            Guid unitId = tenant.UnitId;
            RestaurantUnit unit = await db.RestaurantUnits
                .FirstOrDefaultAsync(u => u.Id == unitId, token)
                ?? throw NotFoundException.Of("Unidade", unitId);
            tenant.RequireSameOrganization(unit.OrganizationId);
            var before = new { unit.ProductionSlaMinutes, unit.ShowTableValues, unit.KitchenNotice, unit.ServiceFeeRate };

            // The rate is a fraction from 0 to 1 with at most four decimals. For example, 0.125
            // (12.5%) passes, but 0.12345 fails because rounding changes it.
            if (request.ServiceFeeRate is { } rate
                && (rate < 0m || rate > 1m || decimal.Round(rate, 4) != rate))
            {
                throw new RequestValidationException(
                    [new FieldViolation("serviceFeeRate", "A taxa de serviço deve estar entre 0% e 100%, com até duas casas decimais.")]);
            }
            // A missing notice keeps the current one, but either way the resulting value is
            // validated.
            string notice = request.KitchenNotice ?? unit.KitchenNotice;
            if (!KitchenNotices.IsValid(notice))
                throw new BusinessRuleException("kitchen_notice_invalid", "Aviso da cozinha inválido. Use SCREEN, PRINTER ou BOTH.");

            // Unlike the notice and the fee, these two fields have no fallback and always
            // overwrite the stored values.
            unit.ProductionSlaMinutes = request.ProductionSlaMinutes!.Value;
            unit.ShowTableValues = request.ShowTableValues!.Value;
            unit.KitchenNotice = notice;
            unit.ServiceFeeRate = request.ServiceFeeRate ?? unit.ServiceFeeRate;
            unit.UpdatedAt = time.GetUtcNow();
            audit.Record("UPDATE", nameof(RestaurantUnit), unit.Id, null, before,
                new { unit.ProductionSlaMinutes, unit.ShowTableValues, unit.KitchenNotice, unit.ServiceFeeRate });

            return new OperationSettingsResponse(unit.Id, unit.ProductionSlaMinutes, unit.ShowTableValues, unit.KitchenNotice, unit.ServiceFeeRate);
        }, ct);
    }

    /// Quais comandas a unidade trabalha — a faixa que a Entrada oferece. Ambos os
    /// números junto, ou nenhum.
    public Task<ComandaRangeResponse> UpdateComandaRangeAsync(ComandaRangeRequest request, CancellationToken ct)
    {
        return unitOfWork.RunAsync(async token =>
        {
            // This rejects a request when exactly one bound is null. When both are null, the range
            // is cleared.
            if (request.First is null != (request.Last is null))
                throw new RequestValidationException(
                    [new FieldViolation("last", "Informe o primeiro e o último número das comandas, ou nenhum dos dois.")]);
            // The span may cover at most 1000 numbers. For example, first 1 with last 1000 gives a
            // difference of 999 and passes, but last 1001 fails.
            if (request is { First: int first, Last: int last }
                && (last < first || last - first >= 1000))
            {
                throw new RequestValidationException(
                    [new FieldViolation("last", "O último número deve ser maior ou igual ao primeiro, numa faixa de até 1.000 comandas.")]);
            }

            Guid unitId = tenant.UnitId;
            RestaurantUnit unit = await db.RestaurantUnits.FirstOrDefaultAsync(u => u.Id == unitId, token)
                ?? throw NotFoundException.Of("Unidade", unitId);
            tenant.RequireSameOrganization(unit.OrganizationId);

            // The audit entry is written before assignment, so it pairs the old bounds with the
            // requested ones.
            audit.Record("UPDATE", nameof(RestaurantUnit), unit.Id, null,
                new { unit.ComandaFirst, unit.ComandaLast }, new { request.First, request.Last });
            unit.ComandaFirst = request.First;
            unit.ComandaLast = request.Last;
            unit.UpdatedAt = time.GetUtcNow();
            return new ComandaRangeResponse(unit.ComandaFirst, unit.ComandaLast);
        }, ct);
    }
}
