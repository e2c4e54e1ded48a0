/*
 * Starts the process in one of three ways chosen by its arguments: the supervisor host, an offline
 * database restore, or the server. The server path builds the web application with every
 * registration, background worker, middleware and route, then runs BootAsync before accepting
 * requests, so the first request meets a reachable, migrated and licensed database. Under a
 * supervisor the server also signals readiness on stdout and stops when stdin closes. The exit
 * code tells the supervisor whether a restart was asked for. Build takes a hook that tests use to
 * replace registrations after the server's own.
 */
using System.Net;
using System.Threading.RateLimiting;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using Npgsql;
using Serilog;
using ILogger = Microsoft.Extensions.Logging.ILogger;
using Solretor.Api.Hosting;
using Solretor.Api.Infrastructure;
using Solretor.Api.Modules.Audit;
using Solretor.Api.Modules.Backup;
using Solretor.Api.Modules.Billing;
using Solretor.Api.Modules.Cash;
using Solretor.Api.Modules.Couvert;
using Solretor.Api.Modules.Fiscal;
using Solretor.Api.Modules.Identity;
using Solretor.Api.Modules.Licensing;
using Solretor.Api.Modules.Menu;
using Solretor.Api.Modules.Ordering;
using Solretor.Api.Modules.Payments;
using Solretor.Api.Modules.Platform;
using Solretor.Api.Modules.Printing;
using Solretor.Api.Modules.Production;
using Solretor.Api.Modules.Realtime;
using Solretor.Api.Modules.Reporting;
using Solretor.Api.Modules.Restaurant;
using Solretor.Api.Modules.Security;
using Solretor.Api.Modules.Service;
using Solretor.Api.Modules.Stock;
using Solretor.Api.Modules.Tenancy;
using Solretor.Api.Modules.Updates;
using Solretor.Api.Shared;
using Solretor.Licensing;
using Solretor.ServiceDefaults;

namespace Solretor.Api;

/// <summary>
/// The server's start: <c>supervisor</c> runs the service host that keeps the server as its
/// child, <c>admin restore --file F --yes</c> replaces the database with a backup, and anything
/// else runs the server itself.
/// </summary>
public partial class Program
{
    public static async Task<int> Main(string[] args)
    {
        // The supervisor receives only the arguments after its own keyword.
        if (args is ["supervisor", ..]) return await SupervisorHost.RunAsync(args[1..]);
        if (args is ["admin", "restore", ..]) return await AdminRestoreAsync(args);

        // BootAsync must finish before RunAsync: migration, licence and setup gate are all settled
        // before the first request is served.
        await using var app = Build(args);
        await BootAsync(app, CancellationToken.None);
        if (Supervision.IsSupervised)
        {
            // The supervisor waits for this line, and stops the server by closing its stdin.
            app.Lifetime.ApplicationStarted.Register(() => Console.WriteLine(Supervision.ReadyMarker));
            // Reads stdin until end of stream, meaning the supervisor closed it, and then stops
            // the host gracefully.
            _ = Task.Run(async () =>
            {
                while (await Console.In.ReadLineAsync() is not null) { }
                app.Lifetime.StopApplication();
            });
        }

        await app.RunAsync();
        // A distinct exit code lets the supervisor tell a requested restart apart from a normal
        // stop, which returns 0.
        return Supervision.RestartRequested ? Supervision.RestartExitCode : 0;
    }

    /// <param name="configure">Registrations a test adds over the server's own (a clock of its own, say).</param>
    public static WebApplication Build(string[] args, Action<IServiceCollection>? configure = null)
    {
        var builder = WebApplication.CreateBuilder(args);
        // Options are bound here by hand as well as through IOptions, because paths, the embedded
        // database and several factories below need them before the container exists. These values
        // are read once and do not follow later configuration changes.
        var options = builder.Configuration.GetSection(SolretorOptions.Section).Get<SolretorOptions>() ?? new SolretorOptions();
        var paths = new ServerPaths(options);
        paths.EnsureCreated();

        builder.Host.UseSerilog((context, logger) => logger
            .ReadFrom.Configuration(context.Configuration)
            .Enrich.FromLogContext()
            .WriteTo.Console());
        // Each of these only takes effect when the process actually runs under that service
        // manager; elsewhere they do nothing.
        builder.Host.UseWindowsService(s => s.ServiceName = "Solretor").UseSystemd();

        var services = builder.Services;
        services.Configure<SolretorOptions>(builder.Configuration.GetSection(SolretorOptions.Section));
        services.AddSingleton(paths);
        services.AddSingleton(TimeProvider.System);

        // The database: the embedded one when enabled, else the connection string "Mesa".
        var embedded = EmbeddedPostgres.StartIfEnabled(options, paths, Console.WriteLine);
        // The embedded database's connection string takes precedence; with neither it nor the
        // "Mesa" connection string, the build throws.
        var connectionString = embedded?.ConnectionString ?? builder.Configuration.GetConnectionString("Mesa")
            ?? throw new InvalidOperationException("Configure a conexão com o banco (ConnectionStrings:Mesa).");
        if (embedded is not null)
        {
            services.AddSingleton(embedded);
            // The hosted lifetime is only registered when this process owns an embedded database.
            services.AddHostedService<EmbeddedPostgresLifetime>();
        }

        // One data source shared by Entity Framework and by the direct Dapper queries, such as the
        // diagnostics report.
        services.AddSingleton(_ => new NpgsqlDataSourceBuilder(connectionString).Build());
        services.AddDbContext<MesaDbContext>((sp, db) => db
            .UseNpgsql(sp.GetRequiredService<NpgsqlDataSource>())
            .UseSnakeCaseNamingConvention()
            .ReplaceService<Microsoft.EntityFrameworkCore.Infrastructure.IModelCacheKeyFactory, CipherModelCacheKeyFactory>());

        // Keys are kept under the data directory with a fixed application name, so data protected
        // before a restart, such as what LocalTls stores, can still be unprotected after it.
        services.AddDataProtection()
            .SetApplicationName("solretor-servidor")
            .PersistKeysToFileSystem(new DirectoryInfo(Path.Combine(paths.DataDirectory, "chaves", "protecao")));

        // State that lives as long as the process.
        services.AddSingleton<InstallationKeys>();
        services.AddSingleton<FieldCipher>();
        services.AddSingleton(new ErrorCatalog(new Dictionary<string, (string Column, string Code)>()));
        services.AddSingleton<PermissionCatalog>();
        services.AddSingleton<RealtimeHub>();
        services.AddSingleton<OutboxSignal>();
        services.AddSingleton<SchemaMigrator>();
        services.AddSingleton<SetupGate>();
        services.AddSingleton<InstallationIdentity>();
        services.AddSingleton<LicenseService>();
        services.AddSingleton<LicensePortalClient>();
        services.AddSingleton<OnlineLicensing>();
        services.AddSingleton<BackupService>();
        services.AddSingleton<BackupVerifier>();
        services.AddSingleton<RemoteBackup>();
        services.AddSingleton<ServerPrintSource>();
        services.AddSingleton<UpdateService>();
        services.AddSingleton<UpdateRestart>();
        services.AddSingleton<UpdateDownloader>();
        services.AddSingleton<InternetProbe>();
        // These factories read the options captured at build time, not IOptions, and run on first
        // resolution.
        services.AddSingleton(sp => LicenseKeys.Build(options, sp.GetRequiredService<ILogger<LicenseService>>()));
        services.AddSingleton(sp => ReleaseTrust.Build(options, sp.GetRequiredService<ILogger<UpdateService>>()));
        services.AddSingleton(sp => LocalTls.LoadOrCreate(paths, sp.GetRequiredService<IDataProtectionProvider>(),
            sp.GetRequiredService<IOptions<SolretorOptions>>(), sp.GetRequiredService<TimeProvider>(),
            sp.GetRequiredService<ILogger<LocalTls>>()));
        services.AddSingleton<IPasswordHasher<StaffCredential>, PasswordHasher<StaffCredential>>();

        // Payment terminals and Pix banks: the simulator, or none.
        services.AddSingleton<ICardTerminal>(sp => IsSimulator(options.Payments.Terminal)
            ? ActivatorUtilities.CreateInstance<SimulatedCardTerminal>(sp)
            : ActivatorUtilities.CreateInstance<NoCardTerminal>(sp));
        // Only the name "simulator", in any case, selects a simulator; any other value, empty
        // included, gets the provider that refuses every charge.
        services.AddSingleton<IPixBank>(sp => IsSimulator(options.Payments.Bank)
            ? ActivatorUtilities.CreateInstance<SimulatedPixBank>(sp)
            : ActivatorUtilities.CreateInstance<NoPixBank>(sp));
        // The same two singletons are also exposed as IChargeProvider, so resolving every
        // IChargeProvider yields the terminal and the bank, the very instances registered above.
        services.AddSingleton<IChargeProvider>(sp => sp.GetRequiredService<ICardTerminal>());
        services.AddSingleton<IChargeProvider>(sp => sp.GetRequiredService<IPixBank>());

        // One request's work.
        services.AddScoped<CorrelationId>();
        services.AddScoped<TenantContext>();
        // Each service is registered as its own concrete type with request lifetime, so it shares
        // the request's DbContext and tenant.
        foreach (var type in new[]
        {
            typeof(UnitOfWork), typeof(AuditWriter), typeof(OutboxWriter), typeof(UnitSequences), typeof(AuthService),
            typeof(LicenseGate), typeof(ModuleGate), typeof(FiscalIssuerRouter), typeof(DirectNfceIssuer),
            typeof(AuditQueries), typeof(BillingService), typeof(CashRegisterService), typeof(CouvertService),
            typeof(FiscalService), typeof(FiscalCertificateVault), typeof(PeopleAdmin), typeof(StaffDirectory),
            typeof(TerminalWelcomeService), typeof(UserAdmin), typeof(MenuAdmin), typeof(MenuCatalog),
            typeof(PublicMenuService), typeof(OrderService), typeof(PaymentCategoryService), typeof(PaymentChargeService),
            typeof(PaymentService), typeof(PaymentSettingsService), typeof(ServiceFeeService), typeof(PrintAgents),
            typeof(PrintDispatch), typeof(PrintQueue), typeof(ProductionService), typeof(DayViewService),
            typeof(FloorPlanService), typeof(RestaurantAdmin), typeof(RestaurantCommands), typeof(RestaurantQueries),
            typeof(SecurityService), typeof(ComandaService), typeof(ServiceSessionService), typeof(StockService),
            typeof(DemoSeeder), typeof(InitialSetupService), typeof(Provisioning), typeof(UnitAdmin),
        })
        {
            services.AddScoped(type);
        }

        // The plain factory also serves named clients with no configuration of their own, such as
        // the update feed's.
        services.AddHttpClient();
        // Base address and timeout are read from IOptions each time a client is created.
        services.AddHttpClient<FocusNfeIssuer>((sp, http) =>
        {
            var focus = sp.GetRequiredService<IOptions<SolretorOptions>>().Value.Fiscal.Focus;
            http.BaseAddress = new Uri(focus.BaseAddress);
            http.Timeout = TimeSpan.FromSeconds(focus.TimeoutSeconds);
        });
        services.AddHttpClient(LicensePortalClient.HttpClientName, http => http.BaseAddress = new Uri(options.Licensing.PortalUrl));

        // Background work.
        services.AddHostedService<OutboxRelay>();
        services.AddHostedService<ChargeMonitor>();
        services.AddHostedService<LicenseMonitor>();
        services.AddHostedService<LicenseRenewalWorker>();
        services.AddHostedService<PublicMenuWorker>();
        services.AddHostedService<BackupScheduler>();
        services.AddHostedService<BackupVerifierWorker>();
        services.AddHostedService<RemoteBackupWorker>();
        // Registered as a hosted service through the singleton, so the instance running in the
        // background is the one the diagnostics and the update endpoints read.
        services.AddHostedService(sp => sp.GetRequiredService<InternetProbe>());
        services.AddHostedService(sp => sp.GetRequiredService<UpdateDownloader>());
        // Server-side print dispatch runs only when enabled and the mode is exactly "LOCAL"; the
        // comparison is case-sensitive.
        if (options.Printing.ServerDispatch && options.Mode == "LOCAL") services.AddHostedService<ServerPrintWorker>();
        if (options.Tls.Enabled) services.AddHostedService<LocalTlsRenewal>();

        services.AddExceptionHandler<ApiExceptionHandler>();
        services.AddProblemDetails();
        services.AddMesaAuthentication();
        services.AddAuthorization();
        services.AddHealthChecks().AddCheck<DatabaseHealthCheck>("database");
        services.AddRateLimiter(limits =>
        {
            limits.RejectionStatusCode = StatusCodes.Status429TooManyRequests;
            // One fixed window per client address: with a limit of 5, the sixth login from that
            // address within the minute gets 429. Requests without an address all share the
            // empty-string partition.
            limits.AddPolicy("login", http => RateLimitPartition.GetFixedWindowLimiter(
                http.Connection.RemoteIpAddress?.ToString() ?? "",
                _ => new FixedWindowRateLimiterOptions
                {
                    PermitLimit = options.Security.LoginAttemptsPerMinutePerAddress,
                    Window = TimeSpan.FromMinutes(1),
                }));
        });
        services.ConfigureHttpJsonOptions(json =>
        {
            json.SerializerOptions.PropertyNamingPolicy = MesaJson.Options.PropertyNamingPolicy;
            // Output keeps MesaJson's naming; input accepts property names in any case.
            json.SerializerOptions.PropertyNameCaseInsensitive = true;
        });

        // Must run before builder.Build, since Kestrel's listeners are fixed when the host is
        // built.
        if (options.Tls.Enabled) ListenWithTls(builder, options.Tls);

        // Invoked after every server registration, so a test's registration is the last one and
        // wins whenever a single service is resolved.
        configure?.Invoke(services);
        var app = builder.Build();
        // The correlation id is set before anything can fail. Tenant resolution comes after
        // authentication, and the rate limiter and authorization come after both.
        app.UseMiddleware<CorrelationIdMiddleware>();
        app.UseExceptionHandler();
        if (options.Tls.Enabled && options.Tls.RedirectHttp) app.UseHttpsRedirection();
        app.UseAuthentication();
        app.UseMiddleware<TenantResolutionMiddleware>();
        app.UseRateLimiter();
        app.UseAuthorization();

        // The liveness check and the authority certificate sit outside /api/v1 and need no
        // sign-in.
        app.MapHealthChecks("/health/live");
        app.MapPlatform();

        // The same /api/v1 prefix with no authorization, for what a client needs before it signs
        // in.
        var publicApi = app.MapGroup("/api/v1");
        publicApi.MapAuthentication();
        publicApi.MapPrintAgentApi();
        publicApi.MapInitialSetup();
        publicApi.MapDesktopUpdates();
        publicApi.MapPlatformInfo();

        // Every route mapped on this group requires an authenticated caller in addition to its own
        // permission checks.
        var api = app.MapGroup("/api/v1").RequireAuthorization();
        api.MapIdentity();
        api.MapTenancy();
        api.MapRestaurant();
        api.MapService();
        api.MapOrdering();
        api.MapProduction();
        api.MapMenu();
        api.MapStock();
        api.MapBilling();
        api.MapPayments();
        api.MapCouvert();
        api.MapCash();
        api.MapFiscal();
        api.MapReporting();
        api.MapPrinting();
        api.MapRealtime();
        api.MapLicensing();
        api.MapSecurity();
        api.MapBackups();
        api.MapUpdates();
        api.MapDiagnostics();
        return app;
    }

    /// <summary>
    /// The boot steps before the first request: database, schema, encryption, edition, demo data,
    /// identity, licence and the setup gate.
    /// </summary>
    public static async Task BootAsync(WebApplication app, CancellationToken ct)
    {
        var services = app.Services;
        var options = services.GetRequiredService<IOptions<SolretorOptions>>().Value;
        var log = services.GetRequiredService<ILoggerFactory>().CreateLogger("Solretor.Boot");
        var dataSource = services.GetRequiredService<NpgsqlDataSource>();

        // The order matters: the schema is migrated only once the database answers, and legacy
        // data is encrypted only after the schema exists.
        await WaitForDatabaseAsync(dataSource, TimeSpan.FromSeconds(options.DatabaseStartupTimeoutSeconds), log, ct);
        await services.GetRequiredService<SchemaMigrator>().MigrateAsync(ct);
        await DataEncryption.EncryptLegacyAsync(dataSource, services.GetRequiredService<FieldCipher>(), log, ct);

        // DbContext and DemoSeeder are scoped, so they need a scope of their own outside any
        // request.
        await using (var scope = services.CreateAsyncScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<MesaDbContext>();
            await EditionGuard.EnsureAsync(db, options.Demo, ct);
            if (options.Demo) await scope.ServiceProvider.GetRequiredService<DemoSeeder>().SeedAsync(ct);
        }

        await services.GetRequiredService<InstallationIdentity>().EnsureAsync(ct);
        // The licence is refreshed after the installation identity exists.
        await services.GetRequiredService<LicenseService>().RefreshAsync(ct);

        await using (var scope = services.CreateAsyncScope())
        {
            // With no organization yet, the setup gate is opened so initial setup can run.
            if (!await scope.ServiceProvider.GetRequiredService<MesaDbContext>().Organizations.AnyAsync(ct))
                services.GetRequiredService<SetupGate>().Open();
        }

        if (options.Security.RequireEncryptedDisk)
        {
            var paths = services.GetRequiredService<ServerPaths>();
            var disk = DiskEncryption.Detect(paths.DataDirectory);
            // Any state other than exactly "ENCRYPTED" stops the start; the exception propagates
            // out of Main, so the server never runs.
            if (disk.State != "ENCRYPTED")
                throw new InvalidOperationException($"O disco dos dados não está criptografado ({disk.Detail}); o servidor não inicia (Solretor:Security:RequireEncryptedDisk).");
        }
    }

    /// <summary>
    /// Retries every 2 seconds until the deadline: with 30 s that is about 15 attempts. Once the
    /// deadline passes the filter no longer matches, and the driver's exception propagates.
    /// </summary>
    private static async Task WaitForDatabaseAsync(NpgsqlDataSource dataSource, TimeSpan timeout, ILogger log, CancellationToken ct)
    {
        var deadline = DateTime.UtcNow + timeout;
        while (true)
        {
            try
            {
                await using var connection = await dataSource.OpenConnectionAsync(ct);
                return;
            }
            catch (NpgsqlException ex) when (DateTime.UtcNow < deadline)
            {
                log.LogWarning("Banco de dados indisponível ({Message}); nova tentativa em 2 s", ex.Message);
                await Task.Delay(TimeSpan.FromSeconds(2), ct);
            }
        }
    }

    /// <summary>
    /// Kestrel keeps the plain addresses it was given (<c>--urls</c>) and adds the HTTPS port with
    /// the certificate the local authority issues.
    /// </summary>
    private static void ListenWithTls(WebApplicationBuilder builder, TlsOptions tls)
    {
        var urls = (builder.Configuration["urls"] ?? "http://localhost:5000").Split(';', StringSplitOptions.RemoveEmptyEntries);
        builder.WebHost.ConfigureKestrel(kestrel =>
        {
            foreach (var url in urls.Select(u => new Uri(u.Replace("*", "0.0.0.0").Replace("+", "0.0.0.0"))).Where(u => u.Scheme == "http"))
            {
                // Any host other than localhost must be an IP literal for IPAddress.Parse.
                if (url.Host == "localhost") kestrel.ListenLocalhost(url.Port);
                else kestrel.Listen(IPAddress.Parse(url.Host), url.Port);
            }

            // The certificate is looked up on each handshake, so whatever LocalTls.Current holds
            // at that moment is served, with no restart.
            kestrel.ListenAnyIP(tls.HttpsPort, listen => listen.UseHttps(https =>
                https.ServerCertificateSelector = (_, _) => kestrel.ApplicationServices.GetRequiredService<LocalTls>().Current));
        });
    }

    private static bool IsSimulator(string name) => string.Equals(name, "simulator", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// <c>admin restore --file F --yes</c>: replaces the database with the backup F. The supervisor
    /// runs it with the previous version when an update fails.
    /// </summary>
    private static async Task<int> AdminRestoreAsync(string[] args)
    {
        // The value after --file; null when --file is missing or is the last argument.
        var file = args.SkipWhile(a => a != "--file").Skip(1).FirstOrDefault();
        if (file is null || !args.Contains("--yes"))
        {
            Console.Error.WriteLine("uso: admin restore --file ARQUIVO --yes (o banco atual é substituído)");
            // Exit codes: 2 for wrong usage, 1 for a backup the restore rejects, 0 for success;
            // any other exception propagates.
            return 2;
        }

        var builder = WebApplication.CreateBuilder(args);
        var options = builder.Configuration.GetSection(SolretorOptions.Section).Get<SolretorOptions>() ?? new SolretorOptions();
        var paths = new ServerPaths(options);
        // The embedded database is started only when enabled, because the restore needs a running
        // server.
        var embedded = EmbeddedPostgres.StartIfEnabled(options, paths, Console.WriteLine);
        try
        {
            var connectionString = embedded?.ConnectionString ?? builder.Configuration.GetConnectionString("Mesa")
                ?? throw new InvalidOperationException("Configure a conexão com o banco (ConnectionStrings:Mesa).");
            using var loggers = LoggerFactory.Create(l => l.AddConsole());
            // The recovery key is optional and null when --recovery-key is absent.
            var result = await BackupRestore.ReplaceDatabaseAsync(connectionString, file, new InstallationKeys(paths),
                args.SkipWhile(a => a != "--recovery-key").Skip(1).FirstOrDefault(), DateTimeOffset.UtcNow,
                loggers.CreateLogger("Solretor.Restore"), CancellationToken.None);
            Console.WriteLine($"Backup restaurado no banco {result.Database}.");
            return 0;
        }
        catch (BackupFormatException exception)
        {
            Console.Error.WriteLine(exception.Message);
            return 1;
        }
        finally
        {
            // Stops the embedded database only when this process started it, so one that was
            // already running is left as found.
            if (embedded?.StartedHere == true) embedded.Stop();
        }
    }
}
