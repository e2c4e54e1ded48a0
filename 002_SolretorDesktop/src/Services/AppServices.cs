/*
 * Bundles the services the screens use, set through object initializers. Every required member
 * must be given at construction, while Trust, Startup, Exit and Updater have defaults or may stay
 * null.
 */
using System;
using System.Threading.Tasks;

namespace Solretor.Desktop.Services;

/// <summary>O ambiente que as telas consomem; nada é estático e tudo é fácil de trocar por teste.</summary>
public sealed class AppServices : IAsyncDisposable
{
    public required ISettingsStore Settings { get; init; }
    public required ApiClient Api { get; init; }
    public required IRealtimeFeed Realtime { get; init; }
    public required ConnectivityMonitor Connectivity { get; init; }
    public ServerTrust Trust { get; init; } = new();
    public required IUiDispatcher Ui { get; init; }
    public required IClipboardService Clipboard { get; init; }
    public required IFileDialogService Files { get; init; }
    public required ClientInfo Client { get; init; }
    public StartupOptions Startup { get; init; } = new(ServerUrlOverride: null);
    /// <summary>
    /// Defaults to a no-op, so an unset Exit does nothing.
    /// </summary>
    public Action Exit { get; init; } = static () => { };
    public DesktopUpdater? Updater { get; init; }

    /// <summary>
    /// The feed and the monitor are stopped before the API client is disposed, because the
    /// monitor's loop pings through that client.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await Realtime.StopAsync().ConfigureAwait(false);
        await Connectivity.StopAsync().ConfigureAwait(false);
        Api.Dispose();
    }
}
