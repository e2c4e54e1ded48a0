/*
 * Starts the desktop app only when it runs under the classic desktop lifetime; otherwise just the
 * base initialization runs. It switches to pt-BR culture and sends unhandled UI-thread exceptions
 * to the log. It then builds the shared service graph from saved settings plus startup options
 * parsed from the arguments and environment. Next it creates the main window and its view model,
 * and defers the view model's startup until the UI dispatcher picks it up. The services live in a
 * field for the app's lifetime and are disposed when the desktop lifetime exits.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Solretor.Desktop.Services;
using Solretor.Desktop.ViewModels;
using Solretor.Desktop.Views;
using System;
using System.Globalization;
using System.Runtime.InteropServices;

namespace Solretor.Desktop;

public partial class App : Application
{
    private AppServices? _services;

    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            UseBrazilianCulture();
            Dispatcher.UIThread.UnhandledException += (_, e) =>
            {
                AppLog.Error("Exceção não tratada na interface", e.Exception);
                // Marking the exception handled keeps the UI loop alive, so a failing handler is
                // logged instead of closing the app.
                e.Handled = true;
            };
            DesktopUpdater.CleanUp();
            var platform = new TopLevelPlatformServices();
            _services = CreateServices(StartupOptions.Parse(desktop.Args ?? Array.Empty<string>(), Environment.GetEnvironmentVariable), platform, desktop);
            var window = new MainWindow();
            // The same platform object was passed to CreateServices as the clipboard and file
            // service, and it is tied to the window only here, after the services exist.
            platform.Attach(window);
            var viewModel = new MainWindowViewModel(_services);
            window.DataContext = viewModel;
            desktop.MainWindow = window;
            // The exit handler blocks on disposal for at most two seconds; if disposal takes
            // longer, the wait returns and shutdown continues.
            desktop.Exit += (_, _) => _services.DisposeAsync().AsTask().Wait(TimeSpan.FromSeconds(2));
            AppLog.Info($"Solretor caixa {_services.Client.AppVersion} iniciado.");
            // Posting runs StartAsync later on the UI thread, after the main window is assigned;
            // the returned task is not awaited here.
            Dispatcher.UIThread.Post(() => viewModel.StartAsync());
        }

        base.OnFrameworkInitializationCompleted();
    }

    private static AppServices CreateServices(StartupOptions startup, TopLevelPlatformServices platform,
        IClassicDesktopStyleApplicationLifetime desktop)
    {
        var store = new SettingsStore(SettingsStore.DefaultPath);
        var settings = store.Load();
        var trust = new ServerTrust();
        // The pin is applied before the default handler is created from this trust object, so
        // requests from the API client see it.
        trust.Pin(ServerTrust.FromSettings(settings.PinnedAuthority));
        var api = new ApiClient(ApiClient.CreateDefaultHandler(trust), settings.ClientId);
        var realtime = new RealtimeClient(api);
        var connectivity = new ConnectivityMonitor(api,
            () => realtime.State == RealtimeState.Connected);
        return new AppServices
        {
            Settings = store,
            Api = api,
            Realtime = realtime,
            Connectivity = connectivity,
            Ui = new AvaloniaUiDispatcher(),
            Clipboard = platform,
            Files = platform,
            Client = new ClientInfo(ClientInfo.CurrentVersion, Environment.MachineName, store.FilePath, settings.ClientId),
            Startup = startup,
            Updater = DesktopUpdater.Create(api, ClientInfo.CurrentVersion),
            Trust = trust,
            Exit = () => desktop.Shutdown()
        };
    }

    private static void UseBrazilianCulture()
    {
        try
        {
            var culture = CultureInfo.GetCultureInfo("pt-BR");
            // The default properties cover threads created later, while the current properties
            // change the thread already running.
            CultureInfo.DefaultThreadCurrentCulture = culture;
            CultureInfo.DefaultThreadCurrentUICulture = culture;
            CultureInfo.CurrentCulture = culture;
            CultureInfo.CurrentUICulture = culture;
        }
        catch (CultureNotFoundException)
        {
            // Mantém a cultura herdada do .NET caso o ICU não esteja disponível na plataforma de execução.
        }
    }
}
