using Solretor.Api.Infrastructure;
using Solretor.Api.Shared;
using Solretor.Contracts;
using Solretor.ServiceDefaults;
using Microsoft.EntityFrameworkCore;

namespace Solretor.Api.Modules.Payments;

/// <summary>
/// As formas de pagamento de uma unidade. A unidade sempre tem as três do sistema, criadas
/// sob demanda: cada operação que recebe pagamento precisa existir no catálogo para apontar.
///
/// A forma é o que o fiscal soma, agrupada pelo tipo — e mudar o tipo de uma forma já usada
/// mudaria o total de fechamentos antigos sem deixar rastro. Por isso o tipo é imutável:
/// correção se faz criando outra forma e desativando esta.
/// </summary>
public sealed class PaymentCategoryService(
    MesaDbContext db,
    TenantContext tenant,
    UnitOfWork unitOfWork,
    AuditWriter audit,
    TimeProvider time)
{
    public const string Aggregate = "PaymentCategory";

    public async Task<IReadOnlyList<PaymentCategoryResponse>> ListAsync(CancellationToken ct)
    {
        await EnsureSystemAsync(tenant.OrganizationId, tenant.UnitId, ct);
        var categories = await ForUnitAsync(tenant.UnitId, ct);
        return categories.Select(ToResponse).ToList();
    }

    public Task<PaymentCategoryResponse> CreateAsync(PaymentCategoryRequest request, CancellationToken ct) =>
        unitOfWork.RunAsync(async token =>
        {
            var method = WireEnum.Parse<PaymentMethod>(request.Method);
            // The type is checked before anything is read or written, so a disallowed type never
            // seeds built-ins or hits the limit.
            if (!PaymentCategory.MayAddFor(method))
                throw new BusinessRuleException("payment_category_method_not_allowed", "Formas novas só podem ser de Pix, débito, crédito ou vale. Dinheiro e cortesia já têm a sua.");

            // Built-ins are ensured first so the count and the ordering below always include them.
            await EnsureSystemAsync(tenant.OrganizationId, tenant.UnitId, token);
            var existing = await ForUnitAsync(tenant.UnitId, token);
            // The limit of 30 counts every method in the unit, including the built-ins and
            // inactive ones.
            if (existing.Count >= 30)
                throw new BusinessRuleException("payment_category_limit", $"A unidade já tem {30} formas de pagamento.");
            var now = time.GetUtcNow();

            var category = new PaymentCategory
            {
                Id = Guid.CreateVersion7(),
                OrganizationId = tenant.OrganizationId,
                RestaurantUnitId = tenant.UnitId,
                Name = request.Name.Trim(),
                Method = method,
                DisplayOrder = request.DisplayOrder ?? (existing.Where(c => c.Method == method).Max(c => (int?)c.DisplayOrder) ?? 0) + 1,
                Active = request.Active ?? true,
                AcquirerCnpj = AcquirerOf(request, method),
                CreatedAt = now,
                UpdatedAt = now,
            };
            db.PaymentCategories.Add(category);
            audit.Record("CREATE", Aggregate, category.Id, after: new { category.Name, Method = category.Method.ToWire(), category.Active, category.AcquirerCnpj });
            await db.SaveChangesAsync(token);
            return ToResponse(category);
        }, ct);

    public Task<PaymentCategoryResponse> UpdateAsync(Guid categoryId, PaymentCategoryRequest request, CancellationToken ct) =>
        unitOfWork.RunAsync(async token =>
        {
            var category = await LoadAsync(categoryId, token);

            // Permitir mudar o tipo quebraria o conciliado: um pagamento antigo passaria a
            // somar em outra coluna sem que ninguém tivesse registrado a mudança.
            if (WireEnum.Parse<PaymentMethod>(request.Method) != category.Method)
                throw new BusinessRuleException("payment_category_method_immutable", "O tipo de uma forma de pagamento não muda. Crie outra forma e desative esta.");

            // A null Active keeps the current state. The cash rule below only applies when the
            // result would be inactive.
            var active = request.Active ?? category.Active;
            if (!active && !category.MayDeactivate)
                throw new BusinessRuleException("payment_category_required", "Dinheiro é conferido em todo turno e não pode ser desativado.");

            // The snapshot is taken before any assignment, so the audit gets the true prior
            // values.
            var before = new { category.Name, category.DisplayOrder, category.Active, category.AcquirerCnpj };
            // The entity came from LoadAsync with tracking, so these assignments are the changes
            // this unit of work carries. Nothing here calls SaveChanges.
            category.Name = request.Name.Trim();
            category.DisplayOrder = request.DisplayOrder ?? category.DisplayOrder;
            category.Active = active;
            // A blank or digit-free CNPJ clears the stored acquirer to null.
            category.AcquirerCnpj = AcquirerOf(request, category.Method);
            category.UpdatedAt = time.GetUtcNow();
            audit.Record("UPDATE", Aggregate, category.Id, before: before, after: new { category.Name, category.DisplayOrder, category.Active, category.AcquirerCnpj });
            return ToResponse(category);
        }, ct);

    /// <summary>
    /// A forma de um pagamento. Escolhida pelo atendente no caixa; sem ela, fica a do sistema —
    /// a que sempre existe naquele tipo. Esse padrão é o que mantém um aplicativo antigo, que
    /// não manda forma nenhuma, corretamente somado.
    /// </summary>
    public async Task<PaymentCategory> ResolveForPaymentAsync(Guid organizationId, Guid unitId, PaymentMethod method, Guid? categoryId, CancellationToken ct)
    {
        if (categoryId is null)
            return await SystemCategoryAsync(organizationId, unitId, method, ct);

        var category = await LoadAsync(categoryId.Value, ct);
        // The type is checked before the active state, so a category of the wrong type is reported
        // as a mismatch even when it is also inactive.
        if (category.Method != method)
            throw new BusinessRuleException("payment_category_mismatch", $"{category.Name} não é uma forma de pagamento deste tipo.");
        if (!category.Active)
            throw new BusinessRuleException("payment_category_inactive", $"{category.Name} está desativada e não recebe pagamentos.");
        return category;
    }

    public async Task<PaymentCategory> SystemCategoryAsync(Guid organizationId, Guid unitId, PaymentMethod method, CancellationToken ct)
    {
        await EnsureSystemAsync(organizationId, unitId, ct);
        // SingleAsync throws if there is no built-in row for the method, or more than one.
        return await db.PaymentCategories.AsNoTracking()
            .SingleAsync(c => c.RestaurantUnitId == unitId && c.System && c.Method == method, ct);
    }

    public async Task<IReadOnlyList<PaymentCategory>> ForUnitAsync(Guid unitId, CancellationToken ct)
    {
        // Name breaks ties between methods that share a DisplayOrder, so the order is stable.
        return await db.PaymentCategories.AsNoTracking()
            .Where(c => c.RestaurantUnitId == unitId)
            .OrderBy(c => c.DisplayOrder)
            .ThenBy(c => c.Name)
            .ToListAsync(ct);
    }

    /// <summary>Garante as três do sistema. Idempotente, e corrida com outra requisição é inofensiva.</summary>
    public async Task EnsureSystemAsync(Guid organizationId, Guid unitId, CancellationToken ct)
    {
        var present = await db.PaymentCategories.AsNoTracking()
            .Where(c => c.RestaurantUnitId == unitId && c.System)
            .Select(c => c.Method)
            .ToListAsync(ct);

        // Only built-ins whose method is absent for this unit are inserted. Calling this again
        // once all three exist does nothing.
        foreach (var (method, name, order) in PaymentCategory.Defaults.Where(d => !present.Contains(d.method)))
        {
            // Each missing built-in is inserted with raw SQL, outside the change tracker, so it is
            // written at once rather than on SaveChanges. With ON CONFLICT DO NOTHING, a row that
            // a concurrent request already inserted is skipped instead of failing, provided the
            // table has a unique constraint covering it.
            await db.Database.ExecuteSqlInterpolatedAsync($"""
                INSERT INTO payment_category (id, organization_id, restaurant_unit_id, name, method, system, display_order)
                VALUES ({Guid.CreateVersion7()}, {organizationId}, {unitId}, {name}, {method.ToWire()}, TRUE, {order})
                ON CONFLICT DO NOTHING
                """, ct);
        }
    }

    private async Task<PaymentCategory> LoadAsync(Guid categoryId, CancellationToken ct)
    {
        // Unlike the other queries, this one is tracked, so callers can modify the result. The
        // organization is checked before the unit.
        var category = await db.PaymentCategories.FirstOrDefaultAsync(c => c.Id == categoryId, ct)
            ?? throw NotFoundException.Of("Forma de pagamento", categoryId);
        tenant.RequireSameOrganization(category.OrganizationId);
        tenant.RequireSameUnit(category.RestaurantUnitId);
        return category;
    }

    /// <summary>
    /// O CNPJ da credenciadora da maquininha desta forma. O fiscal usa quando a SEFAZ devolve um
    /// CNPJ de credenciadora diferente do declarado no cupom: aí o total sai no <tpIntegra>2.
    /// O tipo importa: dinheiro e cortesia não passam por credenciadora nenhuma.
    /// </summary>
    private static string? AcquirerOf(PaymentCategoryRequest request, PaymentMethod method)
    {
        // Any non-digit characters are dropped, so formatted and bare input store the same digits.
        var digits = new string((request.AcquirerCnpj ?? "").Where(char.IsAsciiDigit).ToArray());
        if (digits.Length == 0)
            return null;
        // The type is only checked when a CNPJ is actually given. A blank value is accepted for
        // any type.
        if (!PaymentCategory.MayAddFor(method))
            throw new BusinessRuleException("acquirer_not_applicable", "Dinheiro e cortesia não passam por credenciadora.");
        if (!PixCode.ValidCnpj(digits))
            throw new RequestValidationException([new FieldViolation("acquirerCnpj", "CNPJ da credenciadora inválido.")]);
        return digits;
    }

    public static PaymentCategoryResponse ToResponse(PaymentCategory c) => new(
        c.Id, c.Name, c.Method.ToWire(), c.System, c.DisplayOrder, c.Active, c.AcquirerCnpj);
}
