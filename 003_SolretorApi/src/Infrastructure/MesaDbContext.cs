/*
 * Maps every domain entity onto a snake_case PostgreSQL table through EF Core and adds several
 * rules that cut across modules. ConfigureConventions fixes how the listed enums are stored.
 * OnModelCreating runs in a set order: table names, decimal precisions and jsonb columns come
 * first, then hand-declared relationships, then a reflection loop that adds foreign keys for
 * recognised Guid property names, then overrides of that loop, then encryption of selected string
 * columns with the injected FieldCipher, and finally Version as a concurrency token. Both
 * SaveChanges overloads increment Version before calling the base save, so the concurrency check
 * and the version bump happen in the same UPDATE.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Solretor.Api.Modules.Billing;
using Solretor.Api.Modules.Cash;
using Solretor.Api.Modules.Couvert;
using Solretor.Api.Modules.Fiscal;
using Solretor.Api.Modules.Identity;
using Solretor.Api.Modules.Licensing;
using Solretor.Api.Modules.Menu;
using Solretor.Api.Modules.Ordering;
using Solretor.Api.Modules.Payments;
using Solretor.Api.Modules.Printing;
using Solretor.Api.Modules.Production;
using Solretor.Api.Modules.Restaurant;
using Solretor.Api.Modules.Service;
using Solretor.Api.Modules.Stock;
using Solretor.Api.Modules.Tenancy;
using Solretor.Api.Shared;

namespace Solretor.Api.Infrastructure;

/// <summary>
/// The single PostgreSQL model for the whole platform (CLAUDE.md §4).
///
/// PII is encrypted at rest (<see cref="FieldCipher"/>). Postgres has no global field encryption
/// (unlike MS SQL Always Encrypted), so each sensitive column gets an EF <see cref="ValueConverter"/>
/// that encrypts on write and decrypts on read with a table.column-scoped AAD — syntactically
/// invisible to queries, at the cost of the value not being SQL-filterable (decrypt in memory).
/// </summary>
public sealed class MesaDbContext(DbContextOptions<MesaDbContext> options, FieldCipher cipher) : DbContext(options)
{
    /// <summary>
    /// Identifier of the key the field cipher currently uses.
    /// </summary>
    internal string CipherKeyId => cipher.KeyId;

    /// <summary>
    /// Each set calls Set&lt;T&gt;() on every access and holds no state of its own. Listing an
    /// entity type here is one way it enters the model, and the foreign-key loop in OnModelCreating
    /// scans every entity type in the model.
    /// </summary>
    public DbSet<Organization> Organizations => Set<Organization>();

    public DbSet<RestaurantUnit> RestaurantUnits => Set<RestaurantUnit>();

    public DbSet<AppUser> AppUsers => Set<AppUser>();

    public DbSet<Membership> Memberships => Set<Membership>();

    public DbSet<StaffCredential> StaffCredentials => Set<StaffCredential>();

    public DbSet<StaffSession> StaffSessions => Set<StaffSession>();

    public DbSet<Terminal> Terminals => Set<Terminal>();

    public DbSet<FiscalProfile> FiscalProfiles => Set<FiscalProfile>();

    public DbSet<FiscalDocument> FiscalDocuments => Set<FiscalDocument>();

    public DbSet<FiscalCertificate> FiscalCertificates => Set<FiscalCertificate>();

    public DbSet<Area> Areas => Set<Area>();

    public DbSet<FloorLevel> FloorLevels => Set<FloorLevel>();

    public DbSet<RestaurantTable> RestaurantTables => Set<RestaurantTable>();

    public DbSet<ProductionStation> ProductionStations => Set<ProductionStation>();

    public DbSet<FloorPlan> FloorPlans => Set<FloorPlan>();

    public DbSet<MenuCategory> MenuCategories => Set<MenuCategory>();

    public DbSet<Product> Products => Set<Product>();

    public DbSet<ProductVariation> ProductVariations => Set<ProductVariation>();

    public DbSet<ModifierGroup> ModifierGroups => Set<ModifierGroup>();

    public DbSet<ModifierOption> ModifierOptions => Set<ModifierOption>();

    public DbSet<ProductUnitSetting> ProductUnitSettings => Set<ProductUnitSetting>();

    public DbSet<ProductAvailabilityWindow> ProductAvailabilityWindows => Set<ProductAvailabilityWindow>();

    public DbSet<ServiceSession> ServiceSessions => Set<ServiceSession>();

    public DbSet<ServiceSessionTable> ServiceSessionTables => Set<ServiceSessionTable>();

    public DbSet<Tab> Tabs => Set<Tab>();

    public DbSet<CustomerOrder> CustomerOrders => Set<CustomerOrder>();

    public DbSet<OrderItem> OrderItems => Set<OrderItem>();

    public DbSet<OrderItemModifier> OrderItemModifiers => Set<OrderItemModifier>();

    public DbSet<ProductionTicket> ProductionTickets => Set<ProductionTicket>();

    public DbSet<ProductionTicketItem> ProductionTicketItems => Set<ProductionTicketItem>();

    public DbSet<Printer> Printers => Set<Printer>();

    public DbSet<PrintJob> PrintJobs => Set<PrintJob>();

    public DbSet<PrintAgent> PrintAgents => Set<PrintAgent>();

    public DbSet<PrintAgentPairing> PrintAgentPairings => Set<PrintAgentPairing>();

    public DbSet<AuditLog> AuditLogs => Set<AuditLog>();

    public DbSet<OutboxEvent> OutboxEvents => Set<OutboxEvent>();

    public DbSet<Bill> Bills => Set<Bill>();

    public DbSet<BillLine> BillLines => Set<BillLine>();

    public DbSet<BillAdjustment> BillAdjustments => Set<BillAdjustment>();

    public DbSet<BillSplitPart> BillSplitParts => Set<BillSplitPart>();

    public DbSet<BillSplitPartLine> BillSplitPartLines => Set<BillSplitPartLine>();

    public DbSet<Payment> Payments => Set<Payment>();

    public DbSet<PaymentRefund> PaymentRefunds => Set<PaymentRefund>();

    public DbSet<PaymentCategory> PaymentCategories => Set<PaymentCategory>();

    public DbSet<PaymentCharge> PaymentCharges => Set<PaymentCharge>();

    public DbSet<PaymentSettings> PaymentSettings => Set<PaymentSettings>();

    public DbSet<ServiceFeeEntry> ServiceFeeEntries => Set<ServiceFeeEntry>();

    public DbSet<CouvertSettings> CouvertSettings => Set<CouvertSettings>();

    public DbSet<CouvertSettingsArea> CouvertSettingsAreas => Set<CouvertSettingsArea>();

    public DbSet<CouvertAttraction> CouvertAttractions => Set<CouvertAttraction>();

    public DbSet<CouvertEntry> CouvertEntries => Set<CouvertEntry>();

    public DbSet<CashRegister> CashRegisters => Set<CashRegister>();

    public DbSet<CashSession> CashSessions => Set<CashSession>();

    public DbSet<CashMovement> CashMovements => Set<CashMovement>();

    public DbSet<CashSessionCount> CashSessionCounts => Set<CashSessionCount>();

    public DbSet<Ingredient> Ingredients => Set<Ingredient>();

    public DbSet<ProductIngredient> ProductIngredients => Set<ProductIngredient>();

    public DbSet<StockSetting> StockSettings => Set<StockSetting>();

    public DbSet<StockMovement> StockMovements => Set<StockMovement>();

    public DbSet<Installation> Installations => Set<Installation>();

    public DbSet<LicenseEvent> LicenseEvents => Set<LicenseEvent>();

    /// <summary>
    /// A convention registered here applies to every property of that enum type on any entity, so
    /// each new entity that uses one of these enums gets the same column format with no further
    /// mapping.
    /// </summary>
    protected override void ConfigureConventions(ModelConfigurationBuilder configuration)
    {
        // Store the domain's wire strings for the discriminator enums (order status, tab status, …)
        // instead of the enum member name.
        configuration.Properties<Solretor.Api.Modules.Service.ServiceSessionKind>()
            .HaveConversion<WireEnumConverter<Solretor.Api.Modules.Service.ServiceSessionKind>>();
        configuration.Properties<Solretor.Api.Modules.Service.ServiceSessionStatus>()
            .HaveConversion<WireEnumConverter<Solretor.Api.Modules.Service.ServiceSessionStatus>>();
        configuration.Properties<Solretor.Api.Modules.Service.TabKind>().HaveConversion<WireEnumConverter<Solretor.Api.Modules.Service.TabKind>>();
        configuration.Properties<Solretor.Api.Modules.Service.TabStatus>().HaveConversion<WireEnumConverter<Solretor.Api.Modules.Service.TabStatus>>();
        configuration.Properties<Solretor.Api.Modules.Ordering.OrderStatus>().HaveConversion<WireEnumConverter<Solretor.Api.Modules.Ordering.OrderStatus>>();
        configuration.Properties<Solretor.Api.Modules.Production.ProductionTicketStatus>()
            .HaveConversion<WireEnumConverter<Solretor.Api.Modules.Production.ProductionTicketStatus>>();
        configuration.Properties<Solretor.Api.Modules.Printing.PrintDocumentType>()
            .HaveConversion<WireEnumConverter<Solretor.Api.Modules.Printing.PrintDocumentType>>();
        configuration.Properties<Solretor.Api.Modules.Printing.PrintJobStatus>().HaveConversion<WireEnumConverter<Solretor.Api.Modules.Printing.PrintJobStatus>>();
        configuration.Properties<Solretor.Api.Modules.Fiscal.FiscalDocumentStatus>()
            .HaveConversion<WireEnumConverter<Solretor.Api.Modules.Fiscal.FiscalDocumentStatus>>();
        configuration.Properties<Solretor.Api.Modules.Fiscal.FiscalIssuerKind>()
            .HaveConversion<WireEnumConverter<Solretor.Api.Modules.Fiscal.FiscalIssuerKind>>();
        configuration.Properties<Solretor.Api.Modules.Billing.BillStatus>().HaveConversion<WireEnumConverter<Solretor.Api.Modules.Billing.BillStatus>>();
        // The short names resolve through the using directives at the top. Changing a member's
        // wire string changes what new writes store, but rows already saved keep their old text.
        configuration.Properties<AdjustmentKind>().HaveConversion<WireEnumConverter<AdjustmentKind>>();
        configuration.Properties<SplitMethod>().HaveConversion<WireEnumConverter<SplitMethod>>();
        configuration.Properties<PaymentMethod>().HaveConversion<WireEnumConverter<PaymentMethod>>();
        configuration.Properties<PaymentStatus>().HaveConversion<WireEnumConverter<PaymentStatus>>();
        configuration.Properties<ChargeProvider>().HaveConversion<WireEnumConverter<ChargeProvider>>();
        configuration.Properties<ChargeStatus>().HaveConversion<WireEnumConverter<ChargeStatus>>();
        configuration.Properties<ServiceFeeEntryKind>().HaveConversion<WireEnumConverter<ServiceFeeEntryKind>>();
        configuration.Properties<CouvertBasis>().HaveConversion<WireEnumConverter<CouvertBasis>>();
        configuration.Properties<CouvertPayoutMode>().HaveConversion<WireEnumConverter<CouvertPayoutMode>>();
        configuration.Properties<CouvertEntryKind>().HaveConversion<WireEnumConverter<CouvertEntryKind>>();
        configuration.Properties<CashSessionStatus>().HaveConversion<WireEnumConverter<CashSessionStatus>>();
        configuration.Properties<CashMovementKind>().HaveConversion<WireEnumConverter<CashMovementKind>>();
        configuration.Properties<MeasureUnit>().HaveConversion<WireEnumConverter<MeasureUnit>>();
        configuration.Properties<StockMovementKind>().HaveConversion<WireEnumConverter<StockMovementKind>>();
    }

    /// <summary>
    /// The order of steps matters. The ambient foreign-key loop must run after every entity type is
    /// registered, and the cascade and Membership overrides must run after that loop so that their
    /// settings win over the loop's NoAction.
    /// </summary>
    protected override void OnModelCreating(ModelBuilder model)
    {
        // Table names are given explicitly in snake_case. The same names are repeated as literal
        // strings in the encryption calls further down.
        model.Entity<Organization>().ToTable("organization");
        model.Entity<RestaurantUnit>(e =>
        {
            e.ToTable("restaurant_unit");
            // Precision (6, 4) allows up to 99.9999 with four decimals, so a 10% rate is stored as
            // 0.1000 and a rate like 0.12345 is rounded to four places by the database.
            e.Property(u => u.ServiceFeeRate).HasPrecision(6, 4);
        });

        model.Entity<FiscalProfile>().ToTable("fiscal_profile");
        model.Entity<FiscalCertificate>().ToTable("fiscal_certificate");
        model.Entity<FiscalDocument>(e =>
        {
            e.ToTable("fiscal_document");
            // With jsonb, PostgreSQL parses the value on write and rejects text that is not valid
            // JSON. A plain text column would accept it.
            e.Property(d => d.Payload).HasColumnType("jsonb");
        });

        model.Entity<AppUser>().ToTable("app_user");
        model.Entity<Membership>().ToTable("membership");
        // A staff credential is keyed by the user it belongs to.
        model.Entity<StaffCredential>(e =>
        {
            e.ToTable("staff_credential");
            // Because the key is UserId, and the ambient loop also makes UserId a foreign key to
            // app_user, each user can have at most one credential row.
            e.HasKey(c => c.UserId);
        });
        model.Entity<StaffSession>().ToTable("staff_session");
        model.Entity<Terminal>().ToTable("terminal");

        model.Entity<Area>().ToTable("area");
        model.Entity<FloorLevel>().ToTable("floor_level");
        model.Entity<RestaurantTable>().ToTable("restaurant_table");
        model.Entity<ProductionStation>().ToTable("production_station");
        model.Entity<FloorPlan>(e =>
        {
            e.ToTable("floor_plan");
            // jsonb, not text: the server must be able to parse its own columns to enrich table
            // responses from them (elements are the editable truth, tables are derived).
            e.Property(p => p.Structures).HasColumnType("jsonb");
            // The draft is jsonb for the same reason as the structures.
            e.Property(p => p.Draft).HasColumnType("jsonb");
        });

        model.Entity<MenuCategory>().ToTable("menu_category");
        model.Entity<Product>().ToTable("product");
        model.Entity<ProductVariation>().ToTable("product_variation");
        model.Entity<ModifierGroup>().ToTable("modifier_group");
        model.Entity<ModifierOption>().ToTable("modifier_option");
        model.Entity<ProductUnitSetting>().ToTable("product_unit_setting");
        model.Entity<ProductAvailabilityWindow>().ToTable("product_availability_window");

        model.Entity<ServiceSession>().ToTable("service_session");
        // Many-to-many link between service sessions and restaurant tables. No delete behaviour is
        // set here, so EF's default applies, and that default depends on whether each foreign key
        // is nullable.
        model.Entity<ServiceSessionTable>(e =>
        {
            e.ToTable("service_session_table");
            // The property names used in these hand-declared relationships (ServiceSessionId,
            // RestaurantTableId, TabId, OrderId, OrderItemId, ProductionTicketId) are not in the
            // ambient map below, so these lines are the only place the links become constraints.
            e.HasOne<ServiceSession>().WithMany().HasForeignKey(l => l.ServiceSessionId);
            e.HasOne<RestaurantTable>().WithMany().HasForeignKey(l => l.RestaurantTableId);
        });
        model.Entity<Tab>(e =>
        {
            e.ToTable("tab");
            e.HasOne<ServiceSession>().WithMany().HasForeignKey(t => t.ServiceSessionId);
        });
        model.Entity<CustomerOrder>(e =>
        {
            e.ToTable("customer_order");
            e.HasOne<ServiceSession>().WithMany().HasForeignKey(o => o.ServiceSessionId);
            // An order references both its service session and, through TabId, a tab.
            e.HasOne<Tab>().WithMany().HasForeignKey(o => o.TabId);
        });
        model.Entity<OrderItem>(e =>
        {
            e.ToTable("order_item");
            // An order item carries its own TabId next to OrderId, so it is constrained to a tab
            // directly as well as through its order.
            e.HasOne<CustomerOrder>().WithMany().HasForeignKey(i => i.OrderId);
            e.HasOne<Tab>().WithMany().HasForeignKey(i => i.TabId);
        });
        model.Entity<OrderItemModifier>(e =>
        {
            e.ToTable("order_item_modifier");
            // Deleting an order item also deletes its modifier rows in the database, unlike the
            // session, tab and order links above.
            e.HasOne<OrderItem>().WithMany().HasForeignKey(m => m.OrderItemId).OnDelete(DeleteBehavior.Cascade);
        });
        model.Entity<ProductionTicket>(e =>
        {
            e.ToTable("production_ticket");
            e.HasOne<CustomerOrder>().WithMany().HasForeignKey(t => t.OrderId);
        });
        model.Entity<ProductionTicketItem>(e =>
        {
            e.ToTable("production_ticket_item");
            // A ticket item links one production ticket to one order item.
            e.HasOne<ProductionTicket>().WithMany().HasForeignKey(i => i.ProductionTicketId);
            e.HasOne<OrderItem>().WithMany().HasForeignKey(i => i.OrderItemId);
        });

        model.Entity<Printer>(e =>
        {
            e.ToTable("printer");
            // The printer connection settings are stored as parsed JSON.
            e.Property(p => p.Connection).HasColumnType("jsonb");
        });
        model.Entity<PrintJob>(e =>
        {
            e.ToTable("print_job");
            e.Property(j => j.Payload).HasColumnType("jsonb");
        });
        model.Entity<PrintAgent>(e => e.ToTable("print_agent"));
        // PublicMenuSetting has no DbSet property, so this call is what adds it to the model. Its
        // key is RestaurantUnitId, which the ambient loop also makes a foreign key to
        // restaurant_unit, so each unit has at most one row.
        model.Entity<Solretor.Api.Modules.Menu.PublicMenuSetting>(e =>
        {
            e.ToTable("public_menu_setting");
            e.HasKey(s => s.RestaurantUnitId);
        });
        model.Entity<PrintAgentPairing>(e => e.ToTable("print_agent_pairing"));

        model.Entity<AuditLog>(e =>
        {
            e.ToTable("audit_log");
            // The before and after snapshots are jsonb so PostgreSQL checks that each one is valid
            // JSON.
            e.Property(a => a.BeforeState).HasColumnType("jsonb");
            e.Property(a => a.AfterState).HasColumnType("jsonb");
        });

        model.Entity<OutboxEvent>(e =>
        {
            e.ToTable("outbox_event");
            e.Property(o => o.Payload).HasColumnType("jsonb");
        });

        model.Entity<Bill>(e =>
        {
            e.ToTable("bill");
            // Same precision as restaurant_unit.service_fee_rate, so a rate moved from a unit to a
            // bill keeps all four decimals.
            e.Property(b => b.ServiceFeeRate).HasPrecision(6, 4);
        });
        model.Entity<BillLine>().ToTable("bill_line");
        model.Entity<BillAdjustment>(e =>
        {
            e.ToTable("bill_adjustment");
            // An adjustment rate uses the same (6, 4) scale as the service fee rates.
            e.Property(a => a.Rate).HasPrecision(6, 4);
        });
        model.Entity<BillSplitPart>().ToTable("bill_split_part");
        model.Entity<BillSplitPartLine>().ToTable("bill_split_part_line");

        model.Entity<Payment>().ToTable("payment");
        model.Entity<PaymentRefund>().ToTable("payment_refund");
        model.Entity<PaymentCategory>().ToTable("payment_category");
        model.Entity<PaymentCharge>().ToTable("payment_charge");
        model.Entity<PaymentSettings>().ToTable("payment_settings");
        model.Entity<ServiceFeeEntry>().ToTable("service_fee_entry");

        model.Entity<CouvertSettings>(e =>
        {
            e.ToTable("couvert_settings");
            e.Property(c => c.PayoutRate).HasPrecision(6, 4);
        });
        model.Entity<CouvertSettingsArea>(e =>
        {
            e.ToTable("couvert_settings_area");
            // Deleting a couvert settings row removes its per-area rows with it.
            e.HasOne<CouvertSettings>().WithMany().HasForeignKey(a => a.CouvertSettingsId)
                .OnDelete(DeleteBehavior.Cascade);
        });
        model.Entity<CouvertAttraction>().ToTable("couvert_attraction");
        model.Entity<CouvertEntry>().ToTable("couvert_entry");

        model.Entity<CashRegister>().ToTable("cash_register");
        model.Entity<CashSession>().ToTable("cash_session");
        model.Entity<CashMovement>().ToTable("cash_movement");
        model.Entity<CashSessionCount>().ToTable("cash_session_count");

        model.Entity<Ingredient>().ToTable("ingredient");
        model.Entity<ProductIngredient>(e =>
        {
            e.ToTable("product_ingredient");
            // Precision (12, 3) leaves nine integer digits, so the largest recipe quantity is
            // 999,999,999.999.
            e.Property(p => p.Quantity).HasPrecision(12, 3);
        });
        model.Entity<StockSetting>(e =>
        {
            e.ToTable("stock_setting");
            // Stock quantities use (14, 3), which gives eleven integer digits. Any recipe quantity
            // therefore fits into a stock movement or minimum.
            e.Property(p => p.MinimumQuantity).HasPrecision(14, 3);
        });
        model.Entity<StockMovement>(e =>
        {
            e.ToTable("stock_movement");
            // The same scale as the stock minimum keeps movement totals and thresholds comparable
            // without rounding.
            e.Property(p => p.Quantity).HasPrecision(14, 3);
        });

        model.Entity<Installation>().ToTable("installation");
        model.Entity<LicenseEvent>().ToTable("license_event");

        // Real foreign keys for the common reference properties: every entity carrying one of these
        // Guid properties references the matching table, with no action on delete.
        Dictionary<string, Type> ambientRefTargets = new(StringComparer.Ordinal)
        {
            ["OrganizationId"] = typeof(Organization),
            ["RestaurantUnitId"] = typeof(RestaurantUnit),
            ["UserId"] = typeof(AppUser),
            ["AreaId"] = typeof(Area),
            ["FloorLevelId"] = typeof(FloorLevel),
            ["MenuCategoryId"] = typeof(MenuCategory),
            ["ProductId"] = typeof(Product),
            ["ModifierGroupId"] = typeof(ModifierGroup),
            ["TerminalId"] = typeof(Terminal),
            ["ProductionStationId"] = typeof(ProductionStation),
            ["BillId"] = typeof(Bill),
            ["BillSplitPartId"] = typeof(BillSplitPart),
            ["BillLineId"] = typeof(BillLine),
            ["CashSessionId"] = typeof(CashSession),
            ["PaymentCategoryId"] = typeof(PaymentCategory),
            ["PaymentChargeId"] = typeof(PaymentCharge),
            ["PaymentId"] = typeof(Payment),
            ["CashRegisterId"] = typeof(CashRegister),
            ["IngredientId"] = typeof(Ingredient),
        };

        // ToList takes a snapshot, so configuring relationships inside the loop does not change
        // the collection being enumerated. The loop tries every map entry against every entity
        // type. For example, an entity with a Guid? TerminalId gets an optional foreign key to
        // terminal, while an entity whose TerminalId is a string is skipped.
        foreach (IMutableEntityType entity in model.Model.GetEntityTypes().ToList())
        {
            foreach (KeyValuePair<string, Type> kv in ambientRefTargets)
            {
                // An entity never references itself through these properties.
                if (entity.ClrType == kv.Value)
                {
                    continue;
                }

                // The lookup uses the exact, case-sensitive CLR property name from the map key, so
                // a key must match the property name as written.
                System.Reflection.PropertyInfo? property = entity.ClrType.GetProperty(kv.Key);
                // Only Guid and Guid? qualify. A nullable Guid yields an optional relationship and
                // a plain Guid yields a required one.
                if (property == null
                    || (property.PropertyType != typeof(Guid)
                        && property.PropertyType != typeof(Guid?)))
                {
                    continue;
                }

                // With NoAction, deleting a referenced row while other rows still point at it
                // fails in PostgreSQL instead of cascading or nulling. The relationship has no
                // navigation property, so it exists only as a constraint.
                model.Entity(entity.ClrType)
                    .HasOne(kv.Value)
                    .WithMany()
                    .HasForeignKey(kv.Key)
                    .OnDelete(DeleteBehavior.NoAction);
            }
        }

        // The ambient loop already created these two foreign keys with NoAction. Configuring the
        // same foreign-key properties again switches both to Cascade, so deleting a split part or
        // a bill line removes its split-part lines. If these lines moved above the loop, the loop
        // would set NoAction back.
        model.Entity<BillSplitPartLine>().HasOne<BillSplitPart>().WithMany()
            .HasForeignKey(l => l.BillSplitPartId).OnDelete(DeleteBehavior.Cascade);
        model.Entity<BillSplitPartLine>().HasOne<BillLine>().WithMany()
            .HasForeignKey(l => l.BillLineId).OnDelete(DeleteBehavior.Cascade);
        // The ambient loop took UserId for a relationship without navigation; binding Membership.User
        // to that same key here keeps it one foreign key (otherwise EF adds a shadow user_id1).
        model.Entity<Membership>().HasOne(m => m.User).WithMany().HasForeignKey(m => m.UserId)
            .OnDelete(DeleteBehavior.NoAction);

        // Encrypted PII (CLAUDE.md §4). See class remarks for the converter scheme.
        Encrypted<AppUser>(model, u => u.DisplayName, "app_user", "display_name");
        // The table and column strings feed the AAD, not the mapped table name. Changing either
        // string for a column that already holds data makes the stored values fail to decrypt,
        // even if the table mapping itself is unchanged.
        Encrypted<AppUser>(model, u => u.Email, "app_user", "email");
        Encrypted<AppUser>(model, u => u.Phone, "app_user", "phone");
        Encrypted<Payment>(model, p => p.Reference, "payment", "reference");
        Encrypted<Payment>(model, p => p.AuthorizationCode, "payment", "authorization_code");
        Encrypted<Payment>(model, p => p.Nsu, "payment", "nsu");
        Encrypted<PaymentCharge>(model, c => c.ProviderReference, "payment_charge", "provider_reference");
        Encrypted<PaymentCharge>(model, c => c.QrPayload, "payment_charge", "qr_payload");
        Encrypted<PaymentCharge>(model, c => c.AuthorizationCode, "payment_charge", "authorization_code");
        Encrypted<PaymentCharge>(model, c => c.Nsu, "payment_charge", "nsu");
        Encrypted<PaymentSettings>(model, s => s.PixKey, "payment_settings", "pix_key");
        Encrypted<FiscalProfile>(model, f => f.CscToken, "fiscal_profile", "csc_token");
        Encrypted<Installation>(model, i => i.RenewalToken, "installation", "renewal_token");
        // Customer personal data on a tab (CLAUDE.md §16 — customerDocument at minimum; the
        // name and phone travel with it, and a name alone identifies a diner).
        Encrypted<Tab>(model, t => t.CustomerName, "tab", "customer_name");
        // The tab's phone and document use the same per-column scheme, each with its own AAD.
        Encrypted<Tab>(model, t => t.CustomerPhone, "tab", "customer_phone");
        Encrypted<Tab>(model, t => t.CustomerDocument, "tab", "customer_document");

        // Optimistic concurrency (CLAUDE.md §13): every versioned entity's Version is a concurrency
        // token, so an edit that would silently overwrite a concurrent one is rejected.
        foreach (IMutableEntityType t in model.Model.GetEntityTypes())
        {
            // IsAssignableFrom also matches entities that implement IVersioned through a base
            // class.
            if (typeof(IVersioned).IsAssignableFrom(t.ClrType))
            {
                // As a concurrency token, the original Version goes into the WHERE clause of every
                // UPDATE and DELETE. If no row matches, EF throws DbUpdateConcurrencyException
                // instead of applying the change.
                model.Entity(t.ClrType).Property(nameof(IVersioned.Version)).IsConcurrencyToken();
            }
        }
    }

    /// <summary>
    /// Encrypts one column on write and decrypts on read. The Aad binds ciphertext to its exact
    /// table.column, so a swapped column fails authentication rather than silently exposing data.
    /// </summary>
    private void Encrypted<T>(ModelBuilder model, System.Linq.Expressions.Expression<Func<T, string?>> property, string table, string column)
        where T : class
    {
        // The AAD is computed once when the model is built, and both lambdas below capture it
        // together with the context's cipher.
        string aad = EncryptedColumns.Aad(table, column);
        // The column's provider type stays string, holding the cipher output. EF does not pass
        // null values to value converters by default, so a null property is stored as null without
        // being encrypted.
        model.Entity<T>().Property(property).HasConversion<string>(
            value => cipher.Encrypt(value, aad),
            stored => cipher.Decrypt(stored, aad));
    }

    /// <summary>
    /// The parameterless SaveChanges in DbContext calls this overload, so both sync entry points
    /// bump versions.
    /// </summary>
    public override int SaveChanges(bool acceptAllChangesOnSuccess)
    {
        // The bump must happen before base.SaveChanges. That way EF writes the new Version in SET
        // and checks the original Version in WHERE within the same UPDATE.
        BumpVersions();
        return base.SaveChanges(acceptAllChangesOnSuccess);
    }

    public override Task<int> SaveChangesAsync(bool acceptAllChangesOnSuccess,
        CancellationToken cancellationToken = default)
    {
        // Same step as the sync path, run before the async save starts.
        BumpVersions();
        return base.SaveChangesAsync(acceptAllChangesOnSuccess, cancellationToken);
    }

    /// <summary>
    /// Sets every modified versioned row's Version to its original value plus one, on the tracked
    /// entity itself, so the mutation response reports the version a follow-up edit must send as
    /// its If-Match precondition.
    /// </summary>
    private void BumpVersions()
    {
        // ChangeTracker.Entries runs change detection while automatic detection is enabled.
        // Entities edited in place without an explicit Update call are therefore already Modified
        // here.
        foreach (var entry in ChangeTracker.Entries<IVersioned>())
        {
            // Added rows keep whatever Version they were created with, and Deleted rows are left
            // alone so their delete is still checked against the original Version.
            if (entry.State == EntityState.Modified)
            {
                // The new value comes from OriginalValue, so a Version set by hand on a modified
                // entity is overwritten. For example, a row loaded with Version 3 and then edited
                // is written with Version 4 WHERE version = 3. If a concurrent save has already
                // moved the row to 4, no row matches and the save throws.
                entry.Property(v => v.Version).CurrentValue = entry.Property(v => v.Version).OriginalValue + 1;
            }
        }
    }
}
