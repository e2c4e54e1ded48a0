using Solretor.Api.Modules.Licensing;
using Microsoft.Extensions.Options;


namespace Solretor.Api.Hosting;

/// <summary>
/// Bootstrap of the supervisor: the Windows service starts it, and it runs the
/// server as a child process.
/// </summary>
public static class SupervisorHost
{
    /// <summary>Runs the service and returns its exit code.</summary>
    public static async Task<int> RunAsync(string[] arguments)
    {
        // Under Windows Service it must run from the executable's folder.
        var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings
        {
            ContentRootPath = AppContext.BaseDirectory,
            EnvironmentName = Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT")
                              ?? Environment.GetEnvironmentVariable("DOTNET_ENVIRONMENT")
                              ?? Environments.Production,
        });

        // The service name must match the name the Windows service is registered under, or the
        // service control manager cannot start it.
        builder.Services.AddWindowsService(options => { options.ServiceName = "Solretor"; });
        // Both integrations are registered; each does nothing unless the process runs under its
        // own service manager, so one build serves both.
        builder.Services.AddSystemd();
        // The shutdown must finish within 90 seconds.
        builder.Services.Configure<HostOptions>(options =>
            options.ShutdownTimeout = TimeSpan.FromSeconds(90));

        // A missing "Solretor" section falls back to default options rather than failing startup.
        var options = builder.Configuration.GetSection("Solretor").Get<SolretorOptions>() ?? new SolretorOptions();
        var paths = new ServerPaths(options);
        // The data folders are created before the supervisor starts, since the child receives the
        // data directory and expects it to exist.
        paths.EnsureCreated();

        // The install root is the parent of the executable's folder; trailing separators are
        // trimmed first, or GetDirectoryName would return the executable's folder itself.
        var settings = new SupervisorSettings(
            BundledRoot: Path.GetDirectoryName(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar))!,
            BundledVersion: Modules.Licensing.LicenseService.ServerVersion,
            DataDirectory: paths.DataDirectory,
            ReadyTimeout: TimeSpan.FromSeconds(options.Updates.ReadyTimeoutSeconds),
            StopTimeout: TimeSpan.FromSeconds(60),
            ChildArguments: arguments);

        // A factory is used because the supervisor needs settings built here, not values from the
        // container.
        builder.Services.AddHostedService(sp => new SupervisorService(
            new Supervisor(settings, sp.GetRequiredService<ILoggerFactory>().CreateLogger<Supervisor>()),
            sp.GetRequiredService<IHostApplicationLifetime>()));

        using var host = builder.Build();
        // Returns when the host stops, either on a service stop or after the child ends.
        await host.RunAsync();
        return 0;
    }

    /// <summary>
    /// Hosted service that ties the host's lifetime to the supervisor's run.
    /// </summary>
    private sealed class SupervisorService : BackgroundService
    {
        private readonly Supervisor supervisor;
        private readonly IHostApplicationLifetime lifetime;

        public SupervisorService(Supervisor supervisor, IHostApplicationLifetime lifetime)
        {
            this.supervisor = supervisor;
            this.lifetime = lifetime;
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            // The token is cancelled when the service is asked to stop, so the supervisor stops
            // the child too.
            await supervisor.RunAsync(stoppingToken);
            // The child's end stops the service.
            lifetime.StopApplication();
        }
    }
}
