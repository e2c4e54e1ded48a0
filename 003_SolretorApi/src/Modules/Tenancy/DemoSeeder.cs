using Solretor.Api.Infrastructure;
using Solretor.Api.Modules.Cash;
using Solretor.Api.Modules.Identity;
using Solretor.Api.Modules.Menu;
using Solretor.Api.Modules.Payments;
using Solretor.Api.Modules.Printing;
using Solretor.Api.Modules.Restaurant;
using Solretor.Api.Modules.Stock;
using Microsoft.EntityFrameworkCore;

namespace Solretor.Api.Modules.Tenancy;

/// <summary>
/// Demonstration data for local development (LOCAL-01): an organization with one operating unit,
/// a floor plan, a three-station kitchen, a menu with a modifier, an opening stock and Pix settings,
/// so the product can be explored without typing a thing.
///
/// It persists through the same aggregates, and operators through the provisioning service, so
/// everything it creates is what an operator would have created by hand.
///
/// Idempotent by design: it turns on the unique slug of the organization, so it can run on every
/// boot. The fixed password makes the whole staff loggable in at once; an operator that already
/// holds a credential is never touched.
/// </summary>
public sealed class DemoSeeder(
    MesaDbContext db,
    Provisioning provisioning,
    TimeProvider time,
    ILogger<DemoSeeder> log)
{
    public const string OrganizationSlug = "solretor-demo";
    public const string DemoPassword = "mesa1234";

    /// <summary>
    /// This counter lives on the instance and feeds each table's per-area display order. It is only
    /// filled during a first seed.
    /// </summary>
    private readonly Dictionary<Guid, int> tablesPerArea = [];

    public async Task SeedAsync(CancellationToken ct)
    {
        // The slug lookup decides between a full first seed and a top-up run. A full seed only
        // happens when no organization with this slug exists yet.
        var existing = await db.Organizations.FirstOrDefaultAsync(o => o.Slug == OrganizationSlug, ct);
        if (existing is not null)
        {
            // Idempotent as a whole, not per piece: a database seeded before a later table existed must
            // not be missing the rows added afterwards.
            await EnsureCredentialsAsync(existing.Id, ct);
            // Each of these is safe to repeat. Stock returns as soon as the organization has any
            // ingredient, and Pix adds settings only for units that have none.
            await EnsureStockAsync(existing.Id, ct);
            await EnsurePixAsync(existing.Id, ct);
            return;
        }

        log.LogInformation("Seeding the {Organization} organization (demonstration data)", OrganizationSlug);

        var now = time.GetUtcNow();
        // The first seed runs in one transaction, including the stock and Pix steps before the
        // commit. If anything fails, no organization row survives, so the next boot runs the full
        // seed again.
        await using var transaction = await db.Database.BeginTransactionAsync(ct);

        var organization = new Organization
        {
            Id = Guid.NewGuid(),
            Slug = OrganizationSlug,
            LegalName = "Solretor Demonstracao LTDA",
            TradeName = "Solretor Demo",
            CreatedAt = now,
            UpdatedAt = now,
        };
        // One operating unit (PIL-04): the layout being demonstrated is one room.
        var centro = new RestaurantUnit
        {
            Id = Guid.NewGuid(), OrganizationId = organization.Id,
            Slug = "centro", Name = "Solretor Demo - Centro", CreatedAt = now, UpdatedAt = now,
        };
        db.Organizations.Add(organization);
        db.RestaurantUnits.Add(centro);

        // The whole team has operators and a demo password: it is what lets any role be tried.
        foreach (var (subject, login, displayName, role, operates) in Operators)
        {
            // Operators flagged as not operating, here the owner, are provisioned with no unit.
            provisioning.AddStaff(organization.Id, operates ? centro.Id : null, subject,
                displayName, role, login, DemoPassword, now);
        }

        // The kitchen (RST-18): one monitor per station.
        var grelha = Station(organization.Id, centro.Id, "GRELHA", "Grelha", 0, now);
        var fria = Station(organization.Id, centro.Id, "FRIA", "Fria", 1, now);
        var bar = Station(organization.Id, centro.Id, "BAR", "Bar", 2, now);

        // The room, drawn rather than only described (PIL-05/PIL-06): two floors, and the tables placed
        // on a coordinate grid at their real proportions.
        var terreo = AddFloor(organization.Id, centro.Id, "Térreo", 0, now);
        var primeiro = AddFloor(organization.Id, centro.Id, "1º andar", 1, now);
        var interno = AddArea(organization.Id, centro.Id, terreo, "Interno", 0, now);
        var varanda = AddArea(organization.Id, centro.Id, primeiro, "Varanda", 1, now);
        var balcao = AddArea(organization.Id, centro.Id, terreo, "Balcão", 2, now);

        // The interior on an 8 px grid: square four-tops of 72, square deuces of 56, rectangular sixes
        // and round fours.
        Table(organization.Id, centro.Id, interno, "11", "Mesa 11", 2, "SQUARE", 48, 56, 56, 56, "Praça 1", now);
        Table(organization.Id, centro.Id, interno, "12", "Mesa 12", 4, "SQUARE", 144, 48, 72, 72, "Praça 1", now);
        Table(organization.Id, centro.Id, interno, "14", "Mesa 14", 2, "SQUARE", 272, 56, 56, 56, "Praça 1", now);
        Table(organization.Id, centro.Id, interno, "15", "Mesa 15", 4, "ROUND", 384, 48, 72, 72, "Praça 1", now);
        Table(organization.Id, centro.Id, interno, "16", "Mesa 16", 6, "RECTANGLE", 48, 176, 104, 64, "Praça 2", now);
        Table(organization.Id, centro.Id, interno, "21", "Mesa 21", 6, "RECTANGLE", 200, 176, 104, 64, "Praça 2", now);
        Table(organization.Id, centro.Id, interno, "22", "Mesa 22", 4, "ROUND", 344, 176, 72, 72, "Praça 2", now);
        Table(organization.Id, centro.Id, interno, "23", "Mesa 23", 2, "SQUARE", 472, 184, 56, 56, "Praça 2", now);
        Table(organization.Id, centro.Id, interno, "24", "Mesa 24", 4, "SQUARE", 48, 296, 72, 72, "Praça 3", now);
        Table(organization.Id, centro.Id, interno, "25", "Mesa 25", 4, "SQUARE", 160, 296, 72, 72, "Praça 3", now);

        // Outdoors: six fours and three deuces, three rows of three.
        for (var i = 0; i < 9; i++)
        {
            // The first six iterations (i = 0..5) are four-seat tables and the last three are
            // two-seat tables. Fours get a 72 px square and deuces a 56 px square.
            var seats = i < 6 ? 4 : 2;
            var footprint = seats == 4 ? 72 : 56;
            // Tables are laid out in columns by i % 3 at 128 px steps and rows by i / 3 at 120 px
            // steps. For example, i = 4 lands at x = 48 + 128 = 176, y = 48 + 120 = 168.
            Table(organization.Id, centro.Id, varanda, $"{31 + i}", $"Mesa {31 + i}", seats,
                "SQUARE", 48 + i % 3 * 128, 48 + i / 3 * 120, footprint, footprint,
                "Praça 4", now);
        }

        // The counter: six places along the bar on the bottom strip.
        for (var i = 0; i < 6; i++)
        {
            var label = $"Balcão {i + 1}";
            // Each place is 120 px wide on a 136 px pitch, which leaves a 16 px gap. The sixth
            // place (i = 5) spans x 728..848, inside the bar-2 strip that runs from 48 to 856.
            Table(organization.Id, centro.Id, balcao, $"B{i + 1}", label, 3, "COUNTER",
                48 + i * 136, 592, 120, 40, "Bar", now);
        }

        // The orientation of the room (PIL-17): walls, bars, entrance and the waiters' station, in the
        // same 8 px grid the tables were placed on. Structures carry a label where they have one, so the
        // entrance and the counter read as "Entrada" and "Bar". REGION blocks are the walkable areas
        // the suggester understands, so a seeded restaurant already gets seating suggestions.
        db.FloorPlans.Add(new FloorPlan
        {
            Id = Guid.NewGuid(), OrganizationId = organization.Id, RestaurantUnitId = centro.Id,
            // Walls, bars, entrance, waiter station, and each area's walkable region.
            Structures = $$$"""
            [{"id":"parede-1","kind":"WALL","areaId":"{{{interno}}}","x":0,"y":0,"width":96,"height":8,"rotation":0},
             {"id":"parede-2","kind":"WALL","areaId":"{{{interno}}}","x":560,"y":56,"width":8,"height":184,"rotation":0},
             {"id":"bar-1","kind":"BAR","areaId":"{{{interno}}}","x":520,"y":280,"width":120,"height":32,"rotation":0,"label":"Bar"},
             {"id":"porta-1","kind":"DOOR","areaId":"{{{interno}}}","x":0,"y":424,"width":64,"height":8,"rotation":0,"label":"Entrada"},
             {"id":"estacao-1","kind":"WAITER_STATION","areaId":"{{{interno}}}","x":592,"y":368,"width":48,"height":48,"rotation":0,"label":"Estação"},
             {"id":"bar-2","kind":"BAR","areaId":"{{{balcao}}}","x":48,"y":520,"width":808,"height":32,"rotation":0,"label":"Bar"},
             {"id":"regiao-interno","kind":"REGION","areaId":"{{{interno}}}","x":0,"y":0,"width":672,"height":464,"rotation":0},
             {"id":"regiao-balcao","kind":"REGION","areaId":"{{{balcao}}}","x":0,"y":496,"width":904,"height":176,"rotation":0},
             {"id":"regiao-varanda","kind":"REGION","areaId":"{{{varanda}}}","x":0,"y":0,"width":432,"height":400,"rotation":0,"label":"Varanda (área externa)"}]
            """,
            PublishedAt = now,
        });

        // The menu (RST-12): carnes, entradas, bebidas and sobremesas - a few of each, each product
        // routed to a station, like the LOCAL-01 scenario expects.
        var carnes = Category(organization.Id, "Carnes", 0, now);
        var entradas = Category(organization.Id, "Entradas", 1, now);
        var bebidas = Category(organization.Id, "Bebidas", 2, now);
        var sobremesas = Category(organization.Id, "Sobremesas", 3, now);

        // Prices are in cents: 9600 is 96.00.
        var picanha = AddProduct(organization.Id, carnes, "CARN-01", "Picanha", "Serve 2 · acompanhamentos à parte",
            9600, grelha, now);
        // MinSelect = MaxSelect = 1 with Required means exactly one doneness option must be
        // picked.
        var ponto = new ModifierGroup
        {
            Id = Guid.NewGuid(), OrganizationId = organization.Id, ProductId = picanha,
            Name = "Ponto da carne", MinSelect = 1, MaxSelect = 1, Required = true,
        };
        db.ModifierGroups.Add(ponto);
        // The post-increment gives the options display orders 0, 1 and 2 in array order.
        var order = 0;
        foreach (var option in new[] { "Mal passada", "Ao ponto", "Bem passada" })
        {
            db.ModifierOptions.Add(new ModifierOption
            {
                Id = Guid.NewGuid(), OrganizationId = organization.Id, ModifierGroupId = ponto.Id,
                Name = option, DisplayOrder = order++,
            });
        }

        AddProduct(organization.Id, carnes, "CARN-02", "Filé de frango grelhado", "Individual", 4800, grelha, now);
        AddProduct(organization.Id, carnes, "CARN-03", "Costela assada", "Serve 2", 8800, grelha, now);

        AddProduct(organization.Id, entradas, "ENTR-01", "Pão de alho", "4 unidades", 1800, grelha, now);
        AddProduct(organization.Id, entradas, "ENTR-02", "Bolinho de bacalhau", "6 unidades", 3200, fria, now);

        var salada = AddProduct(organization.Id, entradas, "ENTR-03", "Salada da casa", "Folhas, tomate e palmito",
            2900, fria, now);
        db.ProductVariations.Add(new ProductVariation
        {
            Id = Guid.NewGuid(), OrganizationId = organization.Id, ProductId = salada,
            Name = "Individual", DisplayOrder = 0,
        });
        // The shared salad costs its base price plus the 1400-cent delta: 2900 + 1400 = 4300. The
        // individual variation carries no delta.
        db.ProductVariations.Add(new ProductVariation
        {
            Id = Guid.NewGuid(), OrganizationId = organization.Id, ProductId = salada,
            Name = "Para dividir", PriceDeltaCents = 1400, DisplayOrder = 1,
        });

        AddProduct(organization.Id, bebidas, "BEBI-01", "Chopp 300ml", "Pilsen", 1400, bar, now);
        AddProduct(organization.Id, bebidas, "BEBI-02", "Refrigerante 350ml", "Lata", 800, bar, now);
        AddProduct(organization.Id, bebidas, "BEBI-03", "Suco natural", "Laranja, limão ou abacaxi", 1200, bar, now);
        AddProduct(organization.Id, bebidas, "BEBI-04", "Café espresso", "Curto", 800, bar, now);

        AddProduct(organization.Id, sobremesas, "SOBR-01", "Sobremesa da casa", "Pergunte ao garçom", 2200, fria, now);
        AddProduct(organization.Id, sobremesas, "SOBR-02", "Pudim de leite", "Fatia", 1800, fria, now);

        // A printer in the grill, a drawer to settle with (CSH-04), and - below, once the catalog is
        // saved - a stock with entry, initial balance, safety level and recipes (STK-10).
        db.Printers.Add(new Printer
        {
            Id = Guid.NewGuid(), OrganizationId = organization.Id, RestaurantUnitId = centro.Id,
            Code = "IMP-GRELHA", Name = "Impressora da grelha", StationCode = grelha,
            Connection = "{\"transport\":\"tcp\",\"host\":\"192.168.0.50\",\"port\":9100}",
            CreatedAt = now,
        });
        db.CashRegisters.Add(new CashRegister
        {
            Id = Guid.NewGuid(), OrganizationId = organization.Id, RestaurantUnitId = centro.Id,
            Code = "CX1", Name = "Caixa 1", CreatedAt = now,
        });

        // The catalog must be saved before the stock step. That step reads products by SKU, the
        // unit, and the dev-owner user back from the database, and would not find them unsaved.
        await db.SaveChangesAsync(ct);
        await EnsureStockAsync(organization.Id, ct);
        await EnsurePixAsync(organization.Id, ct);
        await transaction.CommitAsync(ct);
    }

    /// <summary>Gives every unit Pix payment settings, so a tester can take a Pix payment right away.</summary>
    /// <remarks>
    /// The demo organization is seeded ONCE, and once it existed a unit added afterwards - or one whose
    /// settings row never made it in - had no Pix settings at the cash register, which is exactly the kind
    /// of gap that reads as "the feature is not there".
    /// </remarks>
    private async Task EnsurePixAsync(Guid organizationId, CancellationToken ct)
    {
        // Only unit ids are needed, so nothing is tracked. The list is then used as an IN filter
        // on the settings query.
        List<Guid> units = await db.RestaurantUnits.AsNoTracking()
            .Where(u => u.OrganizationId == organizationId)
            .Select(u => u.Id)
            .ToListAsync(ct);
        List<Guid> withReceipt = await db.PaymentSettings.AsNoTracking()
            .Where(s => units.Contains(s.RestaurantUnitId))
            .Select(s => s.RestaurantUnitId)
            .ToListAsync(ct);

        // Only units lacking a settings row get one. When all units have one, the loop adds
        // nothing and the save has no changes to write.
        foreach (Guid unitId in units.Except(withReceipt))
        {
            db.PaymentSettings.Add(new PaymentSettings
            {
                Id = Guid.NewGuid(),
                OrganizationId = organizationId,
                RestaurantUnitId = unitId,
                PixKey = "00000000-0000-4000-8000-000000000000",
                PixMerchantName = "SOLRETOR DEMO",
                PixMerchantCity = "SAO PAULO",
                UpdatedAt = time.GetUtcNow(),
            });
        }

        await db.SaveChangesAsync(ct);
    }

    /// <summary>Seeds ingredients and recipes the first time the organization has no stock.</summary>
    /// <remarks>
    /// The operator (and the acceptance test) relies on a fresh store already counting picanha, so the
    /// seed is idempotent: it creates the ingredients, with the opening balance and safety level of the
    /// organization's first unit, only when the organization has none.
    /// </remarks>
    private async Task EnsureStockAsync(Guid organizationId, CancellationToken ct)
    {
        // Any single ingredient counts as already seeded. Then nothing here runs, neither the
        // balances nor the recipes.
        bool seeded = await db.Ingredients.AnyAsync(i => i.OrganizationId == organizationId, ct);
        if (seeded)
        {
            return;
        }

        // Opening balances and safety levels go to the earliest-created unit only. FirstAsync
        // throws if the organization has no unit.
        Guid unitId = await db.RestaurantUnits
            .Where(u => u.OrganizationId == organizationId)
            .OrderBy(u => u.CreatedAt)
            .Select(u => u.Id)
            .FirstAsync(ct);
        // Stock movements are attributed to the user with the dev-owner subject. This lookup is
        // not filtered by organization, and FirstAsync throws if that user does not exist.
        Guid userId = await db.AppUsers.Where(u => u.Subject == "dev-owner").Select(u => u.Id).FirstAsync(ct);
        DateTimeOffset now = time.GetUtcNow();

        // (name, unit of measure, opening quantity, safety level).
        (string Name, MeasureUnit Unit, decimal Quantity, decimal MinimumQuantity)[] catalog =
        [
            ("Baguete", MeasureUnit.Un, 40, 10),
            ("Manteiga", MeasureUnit.G, 2_000, 500),
            ("Alho", MeasureUnit.G, 500, 100),
            ("Picanha", MeasureUnit.Kg, 10, 3),
            ("Sal grosso", MeasureUnit.G, 1_000, 200),
            ("Filé de frango", MeasureUnit.Kg, 8, 2),
            ("Chopp", MeasureUnit.L, 50, 10),
            ("Refrigerante lata", MeasureUnit.Un, 48, 12),
            ("Café em grãos", MeasureUnit.G, 1_000, 250),
            ("Pudim (fatia)", MeasureUnit.Un, 12, 4),
        ];

        var ingredients = new Dictionary<string, Guid>();
        foreach ((string name, MeasureUnit unit, decimal quantity, decimal minimum) in catalog)
        {
            var ingredient = new Ingredient
            {
                Id = Guid.NewGuid(), OrganizationId = organizationId, Name = name,
                Unit = unit, CreatedAt = now, UpdatedAt = now,
            };
            db.Ingredients.Add(ingredient);
            // This name-to-id map is what the recipes resolve against. A recipe naming an
            // ingredient absent from the catalog would throw a KeyNotFoundException.
            ingredients[name] = ingredient.Id;

            db.StockSettings.Add(new StockSetting
            {
                Id = Guid.NewGuid(), OrganizationId = organizationId, RestaurantUnitId = unitId,
                IngredientId = ingredient.Id, MinimumQuantity = minimum,
            });
            // The opening balance is recorded as an Entry movement rather than a stored quantity.
            // Quantities are in the ingredient's own unit: 10 kg of picanha at 0.5 kg per dish
            // covers 20 dishes.
            db.StockMovements.Add(new StockMovement
            {
                Id = Guid.NewGuid(), OrganizationId = organizationId, RestaurantUnitId = unitId,
                IngredientId = ingredient.Id, Kind = StockMovementKind.Entry, Quantity = quantity,
                Reason = "Estoque inicial (demonstração)", CreatedByUserId = userId, CreatedAt = now,
            });
        }

        // (product SKU, (ingredient name, quantity per unit)...).
        (string Sku, (string Ingredient, decimal Quantity)[] Recipe)[] recipes =
        [
            ("ENTR-01", [("Baguete", 1), ("Manteiga", 40), ("Alho", 15)]),
            ("CARN-01", [("Picanha", 0.5m), ("Sal grosso", 10)]),
            ("CARN-02", [("Filé de frango", 0.25m)]),
            ("BEBI-01", [("Chopp", 0.3m)]),
            ("BEBI-02", [("Refrigerante lata", 1)]),
            ("BEBI-04", [("Café em grãos", 8)]),
            ("SOBR-02", [("Pudim (fatia)", 1)]),
        ];

        foreach ((string sku, (string name, decimal quantity)[] recipe) in recipes)
        {
            Guid? productId = await db.Products
                .Where(p => p.OrganizationId == organizationId && p.Sku == sku)
                .Select(p => (Guid?)p.Id)
                .FirstOrDefaultAsync(ct);
            // A SKU with no matching product, for example one renamed or removed, is skipped
            // rather than failing the seed.
            if (productId is null)
            {
                continue;
            }

            foreach ((string name, decimal quantity) in recipe)
            {
                db.ProductIngredients.Add(new ProductIngredient
                {
                    Id = Guid.NewGuid(), OrganizationId = organizationId, ProductId = productId.Value,
                    IngredientId = ingredients[name], Quantity = quantity,
                });
            }
        }

        await db.SaveChangesAsync(ct);
        log.LogInformation("Seeded demonstration ingredients, recipes and opening stock");
    }

    /// <summary>
    /// Demonstration operators get a local password when they have none (OPE-11), so a tester can log
    /// in as any role they were given. Scoped to the operators of this fixed set. An account that already
    /// holds a credential, or whose login is already taken, is left alone: rotating it would silently
    /// lock its holder out.
    /// </summary>
    private async Task EnsureCredentialsAsync(Guid organizationId, CancellationToken ct)
    {
        DateTimeOffset now = time.GetUtcNow();
        var added = 0;

        foreach ((string subject, string login, _, _, _) in Operators)
        {
            // A subject with no user is skipped, because credentials are added only to existing
            // accounts.
            Guid? userId = await db.AppUsers.Where(u => u.Subject == subject).Select(u => (Guid?)u.Id).FirstOrDefaultAsync(ct);
            if (userId is null)
            {
                continue;
            }

            // Either check blocks the password. One is any credential already held by this user,
            // the other is the same login taken in the organization by someone else. Adding a
            // second credential with that login would collide.
            bool hasCredential = await db.StaffCredentials.AnyAsync(c => c.UserId == userId, ct)
                || await db.StaffCredentials.AnyAsync(c => c.OrganizationId == organizationId && c.Login == login, ct);
            if (!hasCredential)
            {
                provisioning.AddCredential(organizationId, userId.Value, login, DemoPassword, now);
                added++;
            }
        }

        // The save and the log happen only when at least one credential was added.
        if (added > 0)
        {
            await db.SaveChangesAsync(ct);
            log.LogInformation("Gave {Count} demonstration operators a local password", added);
        }
    }

    /// <summary>Everyone who signs in for a demonstration, with their place on the team.</summary>
    /// <remarks>
    /// Logins are unique across an organization and free of accents, so a tester can type one
    /// without looking it up.
    /// </remarks>
    public static readonly (string Subject, string Login, string DisplayName, string Role, bool Operates)[] Operators =
    [
        ("dev-owner", "ana", "Ana Proprietaria", "OWNER", false),
        ("dev-manager", "marcos", "Marcos Gerente", "MANAGER", true),
        ("dev-waiter", "bia", "Bia Garcom", "WAITER", true),
        ("dev-cashier", "caio", "Caio Caixa", "CASHIER", true),
        ("dev-kitchen", "dora", "Dora Cozinha", "KITCHEN", true),
    ];

    private string Station(Guid organizationId, Guid unitId, string code, string name, int order, DateTimeOffset now)
    {
        db.ProductionStations.Add(new ProductionStation
        {
            Id = Guid.NewGuid(), OrganizationId = organizationId, RestaurantUnitId = unitId,
            Code = code, Name = name, DisplayOrder = order, CreatedAt = now, UpdatedAt = now,
        });
        // The code is returned, not an id. Products and printers refer to a station by its code.
        return code;
    }

    private Guid AddFloor(Guid organizationId, Guid unitId, string name, int order, DateTimeOffset now)
    {
        var floor = new FloorLevel
        {
            Id = Guid.NewGuid(), OrganizationId = organizationId, RestaurantUnitId = unitId,
            Name = name, DisplayOrder = order, CreatedAt = now, UpdatedAt = now,
        };
        db.FloorLevels.Add(floor);
        return floor.Id;
    }

    private Guid AddArea(
        Guid organizationId, Guid unitId, Guid floorId, string name, int order, DateTimeOffset now)
    {
        var area = new Area
        {
            Id = Guid.NewGuid(), OrganizationId = organizationId, RestaurantUnitId = unitId,
            FloorLevelId = floorId, Name = name, DisplayOrder = order, CreatedAt = now, UpdatedAt = now,
        };
        db.Areas.Add(area);
        return area.Id;
    }

    private void Table(
        Guid organizationId, Guid unitId, Guid areaId, string code, string label, int seats,
        string shape, int x, int y, int width, int height, string section, DateTimeOffset now)
    {
        // Display order counts per area and starts at 1. The first table in an area gets 1, the
        // second 2, and so on.
        tablesPerArea[areaId] = tablesPerArea.GetValueOrDefault(areaId) + 1;

        db.RestaurantTables.Add(new RestaurantTable
        {
            Id = Guid.NewGuid(), OrganizationId = organizationId, RestaurantUnitId = unitId,
            AreaId = areaId, Code = code, Label = label, Seats = seats, Shape = shape,
            PosX = x, PosY = y, Width = width, Height = height,
            Section = section, DisplayOrder = tablesPerArea[areaId],
            CreatedAt = now, UpdatedAt = now,
        });
    }

    private Guid Category(Guid organizationId, string name, int order, DateTimeOffset now)
    {
        var category = new MenuCategory
        {
            Id = Guid.NewGuid(), OrganizationId = organizationId, Name = name,
            DisplayOrder = order, CreatedAt = now, UpdatedAt = now,
        };
        db.MenuCategories.Add(category);
        return category.Id;
    }

    private Guid AddProduct(
        Guid organizationId, Guid categoryId, string sku, string name, string description,
        long priceCents, string stationCode, DateTimeOffset now)
    {
        var product = new Product
        {
            Id = Guid.NewGuid(), OrganizationId = organizationId, MenuCategoryId = categoryId,
            Sku = sku, Name = name, Description = description, BasePriceCents = priceCents,
            DefaultStationCode = stationCode, CreatedAt = now, UpdatedAt = now,
        };
        db.Products.Add(product);
        return product.Id;
    }
}
