using Solretor.Api.Infrastructure;
using Solretor.Api.Modules.Identity;
using Solretor.Api.Modules.Menu;
using Solretor.Api.Modules.Ordering;
using Solretor.Api.Shared;
using Solretor.Contracts;
using Solretor.ServiceDefaults;
using Microsoft.EntityFrameworkCore;

namespace Solretor.Api.Modules.Stock;

/// <summary>Insumos com custo e recipe, entradas e perdas com motivo, contagem, ajuste, baixa na cozinha e reversão no cancelamento de item.
/// Toda quantidade deste serviço está nas unidades do <see cref="Ingredient.Unit"/>. Catálogo, ficha e consumo serão tenant-wide conforme RF-EST-002.</summary>
public sealed class StockService(
    MesaDbContext db, TenantContext tenant, UnitOfWork unitOfWork, AuditWriter audit, OutboxWriter outbox,
    StaffDirectory staff, TimeProvider time)
{
    public const string Aggregate = "Stock";

    public async Task<IReadOnlyList<IngredientResponse>> IngredientsAsync(CancellationToken ct)
    {
        var organizationId = tenant.OrganizationId;
        var ingredients = await db.Ingredients.AsNoTracking()
            .Where(i => i.OrganizationId == organizationId)
            .OrderBy(i => i.Name)
            .ToListAsync(ct);
        return ingredients.Select(ToResponse).ToList();
    }

    public Task<IngredientResponse> CreateIngredientAsync(IngredientRequest request, CancellationToken ct) =>
        unitOfWork.RunAsync(async token =>
        {
            var now = time.GetUtcNow();
            var ingredient = new Ingredient
            {
                Id = Guid.CreateVersion7(),
                OrganizationId = tenant.OrganizationId,
                Name = request.Name.Trim(),
                Unit = ParseUnit(request.Unit),
                Active = request.Active ?? true,
                CreatedAt = now,
                UpdatedAt = now,
            };
            db.Ingredients.Add(ingredient);
            audit.Record("CREATE", nameof(Ingredient), ingredient.Id, after: new { ingredient.Name, Unit = ingredient.Unit.ToWire() });
            await db.SaveChangesAsync(token);
            return ToResponse(ingredient);
        }, ct);

    public Task<IngredientResponse> UpdateIngredientAsync(Guid ingredientId, IngredientRequest request,
        CancellationToken ct) =>
        unitOfWork.RunAsync(async token =>
        {
            var ingredient = await LoadIngredientAsync(ingredientId, token);
            var unit = ParseUnit(request.Unit);
            // The unit may change only while nothing depends on it. Recipe quantities and movement
            // quantities are stored in the ingredient's unit, so changing it afterwards would
            // silently reinterpret every stored number.
            if (unit != ingredient.Unit
                && (await db.ProductIngredients.AnyAsync(p => p.IngredientId == ingredient.Id, token)
                    || await db.StockMovements.AnyAsync(m => m.IngredientId == ingredient.Id, token)))
            {
                throw new BusinessRuleException("unit_in_use",
                    $"{ingredient.Name} já tem ficha técnica ou movimentos em {ingredient.Unit.ToWire()}: a unidade não pode mudar.");
            }

            var before = new { ingredient.Name, Unit = ingredient.Unit.ToWire(), ingredient.Active };
            ingredient.Name = request.Name.Trim();
            ingredient.Unit = unit;
            ingredient.Active = request.Active ?? ingredient.Active;
            ingredient.UpdatedAt = time.GetUtcNow();
            audit.Record("UPDATE", nameof(Ingredient), ingredient.Id, before: before,
                after: new { ingredient.Name, Unit = ingredient.Unit.ToWire(), ingredient.Active });
            return ToResponse(ingredient);
        }, ct);

    private async Task<Ingredient> LoadIngredientAsync(Guid ingredientId, CancellationToken ct)
    {
        var ingredient = await db.Ingredients.FirstOrDefaultAsync(i => i.Id == ingredientId, ct)
            ?? throw NotFoundException.Of("Ingrediente", ingredientId);
        tenant.RequireSameOrganization(ingredient.OrganizationId);
        return ingredient;
    }

    private static MeasureUnit ParseUnit(string? unit)
    {
        // Parsing trims the value and ignores case before matching a unit name; a null or unknown
        // value becomes a validation error on the unit field.
        if (!WireEnum.TryParse(unit?.Trim().ToUpperInvariant(), out MeasureUnit value))
        {
            throw new RequestValidationException([
                new FieldViolation("unit", $"Unidade desconhecida: {unit}. Use {string.Join(", ", MeasureUnits.All)}."),
            ]);
        }

        return value;
    }

    private static IngredientResponse ToResponse(Ingredient i) => new(i.Id, i.Name, i.Unit.ToWire(), i.Active);

    /// <summary>Ficha técnica (RF-EST-002.2): insumos necessários para preparar uma unidade do item.
    /// A lista vem vazia para item sem ficha — item sem ficha é vendido sem baixa automática.</summary>
    public async Task<RecipeResponse> RecipeAsync(Guid productId, CancellationToken ct)
    {
        var product = await db.Products.AsNoTracking().FirstOrDefaultAsync(p => p.Id == productId, ct)
            ?? throw NotFoundException.Of("Produto", productId);
        tenant.RequireSameOrganization(product.OrganizationId);
        return new RecipeResponse(product.Id, product.Name, await RecipeItemsAsync(product.Id, ct));
    }

    /// <summary>Substitui a ficha inteira de uma vez (PUT semântico do RF-EST-002.2): apaga os insumos atuais e grava os
    /// da requisição. Sem ficha vigente versionada — o histórico de consumo se reconstrói pela modalidade do movimento
    /// (baixa da cozinha × reentrada no cancelamento), não por reler esta tabela retroativamente.</summary>
    public Task<RecipeResponse> ReplaceRecipeAsync(Guid productId, RecipeRequest request, CancellationToken ct) =>
        unitOfWork.RunAsync(async token =>
        {
            var product = await db.Products.FirstOrDefaultAsync(p => p.Id == productId, token)
                ?? throw NotFoundException.Of("Produto", productId);
            tenant.RequireSameOrganization(product.OrganizationId);

            var before = await RecipeItemsAsync(product.Id, token);
            // A null item list is treated as empty, which clears the recipe.
            await ReplaceRecipeAsync(product.Id, product.OrganizationId, request.Items ?? [], token);
            // The save runs before the rows are reread, because RecipeItemsAsync queries the
            // database without tracking and would otherwise return the old recipe.
            await db.SaveChangesAsync(token);
            var after = await RecipeItemsAsync(product.Id, token);
            audit.Record("UPDATE", "ProductRecipe", product.Id,
                before: before.Select(i => new { i.IngredientName, i.Quantity, i.Unit }),
                after: after.Select(i => new { i.IngredientName, i.Quantity, i.Unit }));
            return new RecipeResponse(product.Id, product.Name, after);
        }, ct);

    /// <summary>Grava os insumos de uma ficha substituindo os atuais (usado também pelo catálogo ao criar item com ficha).
    /// A duplicidade é pré-validada por segurança, sem depender da forma como a borda preenche os itens. Não salva —
    /// o chamador faz, na mesma unidade de trabalho que o restante do cadastro.</summary>
    public async Task ReplaceRecipeAsync(Guid productId, Guid organizationId,
        IReadOnlyList<RecipeItemRequest> items, CancellationToken ct)
    {
        // The request layer is expected to have already filled IngredientId; the null-forgiving
        // Value throws if any item arrives without one.
        var ids = items.Select(i => i.IngredientId!.Value).ToList();
        if (ids.Count != ids.Distinct().Count())
        {
            throw new BusinessRuleException("duplicated_ingredient", "Um ingrediente aparece duas vezes na ficha técnica.");
        }

        // Ingrediente fora da organização não pode entrar na ficha de um item qualquer por descuido do chamador.
        var known = await db.Ingredients.AsNoTracking().Where(i => ids.Contains(i.Id) && i.OrganizationId == organizationId)
            .Select(i => i.Id).ToListAsync(ct);
        // The empty Guid serves as the "nothing missing" sentinel from FirstOrDefault.
        var missing = ids.FirstOrDefault(id => !known.Contains(id));
        if (missing != Guid.Empty)
        {
            throw NotFoundException.Of("Ingrediente", missing);
        }

        // Existing rows are removed and new ones added in the same change set, so the caller's
        // single save replaces the recipe all at once. An empty list leaves the product with no
        // recipe.
        db.ProductIngredients.RemoveRange(await db.ProductIngredients.Where(p => p.ProductId == productId).ToListAsync(ct));
        foreach (var item in items)
        {
            db.ProductIngredients.Add(new ProductIngredient
            {
                Id = Guid.CreateVersion7(),
                OrganizationId = organizationId,
                ProductId = productId,
                IngredientId = item.IngredientId!.Value,
                Quantity = item.Quantity,
            });
        }
    }

    private async Task<IReadOnlyList<RecipeItemResponse>> RecipeItemsAsync(Guid productId, CancellationToken ct)
    {
        var rows = await db.ProductIngredients.AsNoTracking()
            .Where(p => p.ProductId == productId)
            .Join(db.Ingredients.AsNoTracking(), p => p.IngredientId, i => i.Id,
                (recipe, ingredient) => new { recipe, ingredient })
            .OrderBy(x => x.ingredient.Name)
            .Select(x => new { x.recipe.IngredientId, x.ingredient.Name, x.ingredient.Unit, x.recipe.Quantity })
            .ToListAsync(ct);
        return rows.Select(r => new RecipeItemResponse(r.IngredientId, r.Name, r.Unit.ToWire(), r.Quantity)).ToList();
    }

    /// <summary>Níveis de estoque do restaurante: saldo = soma dos movimentos (RF-EST-004). Abaixo do mínimo quando o
    /// saldo é menor que ele ou já negativo — negativo nunca é escondido, é o sinal de baixa perdida ou contagem atrasada.</summary>
    public async Task<IReadOnlyList<StockLevelResponse>> LevelsAsync(CancellationToken ct)
    {
        var organizationId = tenant.OrganizationId;
        var unitId = tenant.UnitId;
        var ingredients = await db.Ingredients.AsNoTracking()
            .Where(i => i.OrganizationId == organizationId)
            .OrderBy(i => i.Name)
            .ToListAsync(ct);
        // Balances are summed per restaurant, while ingredients belong to the organization. An
        // ingredient with no movements in this restaurant still appears in the list, with a
        // balance of 0 and no last movement.
        var balances = await db.StockMovements.AsNoTracking()
            .Where(m => m.RestaurantUnitId == unitId)
            .GroupBy(m => m.IngredientId)
            .Select(g => new { IngredientId = g.Key, Quantity = g.Sum(m => m.Quantity), Last = g.Max(m => m.CreatedAt) })
            .ToDictionaryAsync(b => b.IngredientId, ct);
        var minimums = await db.StockSettings.AsNoTracking()
            .Where(s => s.RestaurantUnitId == unitId)
            .ToDictionaryAsync(s => s.IngredientId, s => s.MinimumQuantity, ct);
        return ingredients.Select(i =>
        {
            balances.TryGetValue(i.Id, out var balance);
            // Without a configured minimum, the minimum is 0, so only a negative balance is
            // flagged as below the minimum.
            return Level(i, balance?.Quantity ?? 0, minimums.GetValueOrDefault(i.Id), balance?.Last);
        }).ToList();
    }

    /// <summary>Histórico do estoque (RF-EST-006): entradas, perdas, vendas, ajustes e reversões em ordem cronológica.
    /// O que veio de uma venda sai com o número do pedido — a baixa automática (RF-EST-005) tem que explicar o saldo,
    /// não aparecer misteriosa. O texto sai resolvido: o cliente não olha tabela de apoio do lado.</summary>
    public async Task<IReadOnlyList<StockMovementResponse>> MovementsAsync(Guid? ingredientId, int? limit, CancellationToken ct)
    {
        var unitId = tenant.UnitId;
        // The limit defaults to 100 and is kept between 1 and 500.
        var take = Math.Clamp(limit ?? 100, 1, 500);

        var query = db.StockMovements.AsNoTracking().Where(m => m.RestaurantUnitId == unitId);
        if (ingredientId is { } idFilter)
        {
            query = query.Where(m => m.IngredientId == idFilter);
        }

        var rows = await query
            .Join(db.Ingredients.AsNoTracking(), m => m.IngredientId, i => i.Id, (movement, ingredient) => new { movement, ingredient })
            .OrderByDescending(x => x.movement.CreatedAt)
            .ThenByDescending(x => x.movement.Id)
            .Select(x => new { x.movement, x.ingredient.Name, x.ingredient.Unit })
            .Take(take)
            .ToListAsync(ct);

        // The staff name lookup is done once for every movement in the page, not once per row.
        var names = await staff.NamesAsync(rows.Select(r => r.movement.CreatedByUserId), ct);
        return rows.Select(r => new StockMovementResponse(
            r.movement.Id, r.movement.IngredientId, r.Name, r.Unit.ToWire(), r.movement.Kind.ToWire(), r.movement.Quantity,
            r.movement.CostCents, r.movement.OrderItemId, r.movement.Reason,
            names.GetValueOrDefault(r.movement.CreatedByUserId), r.movement.CreatedAt)).ToList();
    }

    /// <summary>RF-EST-006 — entrada para repor o que falta (RF-EST-001.5). Custo da compra fica registrado no
    /// movimento para o histórico de compras; sem custo, a entrada não vira despesa e o histórico de compras fica
    /// incompleto — preço de venda é decisão separada e nunca é sugerido por aqui. Reenvio com a mesma chave
    /// (<paramref name="idempotencyKey"/>) grava o movimento uma vez só e devolve a mesma resposta.</summary>
    public Task<StockLevelResponse> EntryAsync(StockEntryRequest request, string? idempotencyKey, CancellationToken ct) =>
        unitOfWork.RunIdempotentAsync("POST /api/v1/stock/entries", idempotencyKey, request, requiresKey: false, async token =>
        {
            var ingredient = await LoadActiveAsync(request.IngredientId!.Value, token);
            // A blank reason is stored as null.
            var reason = string.IsNullOrWhiteSpace(request.Reason) ? null : request.Reason.Trim();
            Record(ingredient, StockMovementKind.Entry, request.Quantity, reason, request.CostCents);
            audit.Record("CREATE", nameof(StockMovement), ingredient.Id, reason, after: new
            {
                Kind = "ENTRY", request.Quantity, Unit = ingredient.Unit.ToWire(), request.CostCents,
            });
            var level = await LevelAsync(ingredient, token);
            return level;
        }, ct);

    /// <summary>RF-EST-007 — perda declarada com motivo obrigatório (item 1 do vídeo). Subtrai o estoque pelo mesmo
    /// caminho dos outros movimentos: auditoria e invalidação de cache No Caixa saem do <see cref="StockService"/>.</summary>
    public Task<StockLevelResponse> LossAsync(StockLossRequest request, CancellationToken ct) =>
        unitOfWork.RunAsync(async token =>
        {
            var ingredient = await LoadActiveAsync(request.IngredientId!.Value, token);
            var reason = request.Reason.Trim();
            // A loss is recorded as a negative movement; the request carries a positive quantity.
            Record(ingredient, StockMovementKind.Loss, -request.Quantity, reason, costCents: null);
            audit.Record("CANCEL", nameof(StockMovement), ingredient.Id, reason,
                after: new { Kind = "LOSS", request.Quantity, Unit = ingredient.Unit.ToWire() });
            var level = await LevelAsync(ingredient, token);
            return level;
        }, ct);

    /// <summary>RF-EST-009 — contagem física: confronta o saldo atual com a unidade contada. A diferência não desaparece:
    /// vira movimento de ajuste explicando o que estava no sistema e o que foi encontrado (ex.: sobra de travessa de five
    /// sem baixa no caixa). Zero de diferença não grava nada — não é movimento sem motivo (DELIVERY.md F-080.1). A
    /// fechadura sai do próprio banco: um advisory lock transacional por insumo serializa contagens concorrentes e junta
    /// aos perfis já vivos no cache do caixa offline (RF-EST-009.8) — confiar só no lock devolvido ao cliente não vale aqui,
    /// porque o cliente contado às cegas pode chegar sem ninguém saber.</summary>
    public Task<StockLevelResponse> CountAsync(StockCountRequest request, CancellationToken ct) =>
        unitOfWork.RunAsync(async token =>
        {
            var ingredient = await LoadActiveAsync(request.IngredientId!.Value, token);
            var advisoryKey = $"stock:{tenant.UnitId}:{ingredient.Id}";
            // The transaction-scoped advisory lock is held until the unit of work commits, so two
            // counts of the same ingredient in the same restaurant run one after the other.
            // Without it, both could read the same balance and each record the full difference,
            // doubling the adjustment. The key is built from the restaurant and the ingredient, so
            // counts of other ingredients or in other restaurants never wait on each other.
            await db.Database.ExecuteSqlAsync(
                $"select pg_advisory_xact_lock(hashtextextended({advisoryKey}, 0))", token);
            // The balance must be read after the lock is taken. A count that reads first would
            // compute its difference against a balance another count is about to change.
            var balance = await BalanceAsync(ingredient.Id, token);
            // The difference is signed and moves the balance onto the counted figure. For example,
            // a balance of 12.5 with 10 counted records an adjustment of -2.5, and 14 counted
            // records +1.5.
            var difference = request.CountedQuantity - balance;
            // When no reason is given, the adjustment gets a default reason, so it is never stored
            // without one.
            var reason = string.IsNullOrWhiteSpace(request.Reason) ? "Contagem de estoque" : request.Reason.Trim();
            // A count that matches the system records no movement and no audit entry, but it still
            // returns the current level.
            if (difference != 0)
            {
                Record(ingredient, StockMovementKind.Adjustment, difference, reason, costCents: null);
                audit.Record("UPDATE", nameof(StockMovement), ingredient.Id, reason, before: new { Balance = balance },
                    after: new { Counted = request.CountedQuantity, Unit = ingredient.Unit.ToWire() });
            }

            var level = await LevelAsync(ingredient, token);
            return level;
        }, ct);

    /// <summary>Mínimo por restaurante, fora da lista do admin-platform (RF-EST-003.4) — é bom de cada casa, não é cadastro global.</summary>
    public Task<StockLevelResponse> SetMinimumAsync(Guid ingredientId, StockMinimumRequest request, CancellationToken ct) =>
        unitOfWork.RunAsync(async token =>
        {
            // Inactive ingredients can still have a minimum set, unlike entries, losses and
            // counts, which require an active ingredient.
            var ingredient = await LoadIngredientAsync(ingredientId, token);
            var unitId = tenant.UnitId;
            // Each restaurant and ingredient pair has at most one setting. It is created the first
            // time a minimum is set and updated after that.
            var setting = await db.StockSettings.FirstOrDefaultAsync(s => s.RestaurantUnitId == unitId && s.IngredientId == ingredient.Id, token);
            if (setting is null)
            {
                setting = new StockSetting { Id = Guid.CreateVersion7(), OrganizationId = ingredient.OrganizationId, RestaurantUnitId = unitId, IngredientId = ingredient.Id };
                db.StockSettings.Add(setting);
            }

            setting.MinimumQuantity = request.MinimumQuantity;
            await db.SaveChangesAsync(token);
            return await LevelAsync(ingredient, token);
        }, ct);

    /// <summary>RF-EST-005 — baixa automática na cozinha: cada venda consome a ficha técnica do(s) item(ns) que foi
    /// realmente preparado; item sem ficha é ignorado (vendido sem baixa). Chamado pela sessão de produção
    /// (<c>OperationService</c>), dentro da mesma transação da passagem para preparo (RF-CZ-003.1) — <c>db</c>
    /// aqui é o contexto dessa unidade de trabalho. A baixa usa a quantidade prometida no pedido: se a cozinha realmente
    /// fez menos ou desperdiçou (item 4 do vídeo), o desvio se corrige depois com perda (RF-EST-007) ou contagem
    /// (RF-EST-009), pela mesma modalidade de movimento do histórico.</summary>
    public async Task ConsumeAsync(CustomerOrder order, IReadOnlyCollection<OrderItem> items, CancellationToken ct)
    {
        // Recipes are loaded once for every distinct product, not once per item. A product with no
        // recipe simply yields an empty group in the lookup.
        var productIds = items.Select(i => i.ProductId).Distinct().ToList();
        var recipe = (await db.ProductIngredients.AsNoTracking()
            .Where(r => productIds.Contains(r.ProductId))
            .ToListAsync(ct)).ToLookup(r => r.ProductId);
        var now = time.GetUtcNow();
        var ingredientIds = new HashSet<Guid>();
        foreach (var item in items)
        {
            foreach (var row in recipe[item.ProductId])
            {
                db.StockMovements.Add(new StockMovement
                {
                    Id = Guid.CreateVersion7(),
                    OrganizationId = order.OrganizationId,
                    RestaurantUnitId = order.RestaurantUnitId,
                    IngredientId = row.IngredientId,
                    Kind = StockMovementKind.Consumption,
                    Quantity = -(row.Quantity * item.Quantity),
                    OrderItemId = item.Id,
                    CreatedByUserId = tenant.UserId,
                    CreatedAt = now,
                });
                ingredientIds.Add(row.IngredientId);
            }
        }

        // Nothing is published when no item had a recipe.
        if (ingredientIds.Count > 0)
        {
            Publish(order.OrganizationId, order.RestaurantUnitId, ingredientIds);
        }
    }

    /// <summary>Item cancelado antes do preparo devolve o insumo: movimento de reversão ligado ao mesmo item. A unidade de
    /// trabalho já passou pelo RS — os itens desta rajada só são canceláveis nesse estado, então não faz baixa nenhuma. Cada
    /// consumo só se reverte uma vez; a chamada é idempotente.</summary>
    public async Task ReverseAsync(IReadOnlyCollection<OrderItem> items, CancellationToken ct)
    {
        if (items.Count == 0)
        {
            return;
        }

        // The cast to a nullable Guid matches OrderItemId, so Contains can be translated against
        // that column.
        var itemIds = items.Select(i => (Guid?)i.Id).ToList();
        var movements = await db.StockMovements.AsNoTracking()
            .Where(m => itemIds.Contains(m.OrderItemId)
                        && (m.Kind == StockMovementKind.Consumption || m.Kind == StockMovementKind.Reversal))
            .ToListAsync(ct);
        var now = time.GetUtcNow();
        var ingredientIds = new HashSet<Guid>();
        foreach (var consumption in movements.Where(m => m.Kind == StockMovementKind.Consumption))
        {
            // A consumption counts as already reversed when a reversal exists for the same order
            // item and ingredient. Calling this method again therefore adds nothing new.
            if (movements.Any(m => m.Kind == StockMovementKind.Reversal
                                   && m.OrderItemId == consumption.OrderItemId
                                   && m.IngredientId == consumption.IngredientId))
            {
                continue;
            }

            // The reversal mirrors the consumption exactly, so the two sum to zero for that item.
            db.StockMovements.Add(new StockMovement
            {
                Id = Guid.CreateVersion7(),
                OrganizationId = consumption.OrganizationId,
                RestaurantUnitId = consumption.RestaurantUnitId,
                IngredientId = consumption.IngredientId,
                Kind = StockMovementKind.Reversal,
                Quantity = -consumption.Quantity,
                OrderItemId = consumption.OrderItemId,
                Reason = "Item cancelado antes do preparo",
                CreatedByUserId = tenant.UserId,
                CreatedAt = now,
            });
            ingredientIds.Add(consumption.IngredientId);
        }

        if (ingredientIds.Count > 0)
        {
            // Every movement here comes from the given order items, and the first one supplies the
            // organization and restaurant for the notification. The list cannot be empty at this
            // point, because at least one reversal was recorded.
            var first = movements[0];
            Publish(first.OrganizationId, first.RestaurantUnitId, ingredientIds);
        }
    }

    private async Task<Ingredient> LoadActiveAsync(Guid ingredientId, CancellationToken ct)
    {
        var ingredient = await LoadIngredientAsync(ingredientId, ct);
        if (!ingredient.Active)
        {
            throw new BusinessRuleException("ingredient_inactive", $"{ingredient.Name} está inativo.");
        }

        return ingredient;
    }

    private void Record(Ingredient ingredient, StockMovementKind kind, decimal quantity, string? reason, long? costCents)
    {
        db.StockMovements.Add(new StockMovement
        {
            Id = Guid.CreateVersion7(),
            OrganizationId = ingredient.OrganizationId,
            RestaurantUnitId = tenant.UnitId,
            IngredientId = ingredient.Id,
            Kind = kind,
            Quantity = quantity,
            CostCents = costCents,
            Reason = reason,
            CreatedByUserId = tenant.UserId,
            CreatedAt = time.GetUtcNow(),
        });
        // Every movement recorded through this path also queues a stock-change notification
        // through the outbox. It is written alongside the movement in the same unit of work.
        Publish(ingredient.OrganizationId, tenant.UnitId, [ingredient.Id]);
    }

    private void Publish(Guid organizationId, Guid unitId, IReadOnlyCollection<Guid> ingredientIds) =>
        outbox.Record(organizationId, unitId, Aggregate, ingredientIds.First(), "stock.changed",
            new { IngredientIds = ingredientIds });

    /// <summary>
    /// The save runs first so movements still pending in this context are included in the sum. This
    /// also means every caller of BalanceAsync or LevelAsync commits its tracked changes at this
    /// point, inside the open unit of work.
    /// </summary>
    private async Task<decimal> BalanceAsync(Guid ingredientId, CancellationToken ct)
    {
        // O consumo da movimentação recém-feita ainda está no change tracker (a baixa roda no mesmo contexto do preparo):
        // grava antes de somar, senão o estoque negativo fica invisível na resposta da passagem.
        await db.SaveChangesAsync(ct);
        var unitId = tenant.UnitId;
        return await db.StockMovements.AsNoTracking()
            .Where(m => m.RestaurantUnitId == unitId && m.IngredientId == ingredientId)
            .SumAsync(m => (decimal?)m.Quantity, ct) ?? 0m;
    }

    private async Task<StockLevelResponse> LevelAsync(Ingredient ingredient, CancellationToken ct)
    {
        var balance = await BalanceAsync(ingredient.Id, ct);
        var unitId = tenant.UnitId;
        var minimum = await db.StockSettings.AsNoTracking()
            .Where(s => s.RestaurantUnitId == unitId && s.IngredientId == ingredient.Id)
            .Select(s => (decimal?)s.MinimumQuantity)
            .FirstOrDefaultAsync(ct) ?? 0m;
        var last = await db.StockMovements.AsNoTracking()
            .Where(m => m.RestaurantUnitId == unitId && m.IngredientId == ingredient.Id)
            .MaxAsync(m => (DateTimeOffset?)m.CreatedAt, ct);
        return Level(ingredient, balance, minimum, last);
    }

    private static StockLevelResponse Level(Ingredient i, decimal quantity, decimal minimum, DateTimeOffset? last) =>
        new(i.Id, i.Name, i.Unit.ToWire(), i.Active, quantity, minimum, BelowMinimum: quantity < minimum || quantity < 0, LastMovementAt: last);
}
