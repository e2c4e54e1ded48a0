using System.Collections.Concurrent;
using System.Net.Sockets;
using Solretor.Contracts;
using Solretor.Desktop.Services;
using Solretor.Desktop.ViewModels;
using Solretor.Licensing;
using Solretor.Tests.Server;

namespace Solretor.Tests.Desktop;

/// <summary>
/// The till as <c>App.CreateServices</c> builds it, over a settings file in a folder of its own, with the
/// synchronous dispatcher and, when given, the server address of the command line; the window's clipboard
/// and file pickers are this class, keeping what it gets and opening what the test set. Given
/// <paramref name="installedAt"/>, it updates itself as an installed desk whose executable is that file,
/// trusting the test's release key as well.
/// </summary>
public sealed class Till : IClipboardService, IFileDialogService, IAsyncDisposable
{
    public Till(string? serverUrl = null, string? installedAt = null)
    {
        var store = new SettingsStore(Path.Combine(Folder, "desktop.json"));
        var settings = store.Load();
        var trust = new ServerTrust();
        trust.Pin(ServerTrust.FromSettings(settings.PinnedAuthority));
        var api = new ApiClient(ApiClient.CreateDefaultHandler(trust), settings.ClientId);
        var realtime = new RealtimeClient(api);
        Services = new AppServices
        {
            Settings = store,
            Api = api,
            Realtime = realtime,
            Connectivity = new ConnectivityMonitor(api, () => realtime.State == RealtimeState.Connected),
            Ui = new InlineUiDispatcher(),
            Clipboard = this,
            Files = this,
            Client = new ClientInfo(ClientInfo.CurrentVersion, "CAIXA-TESTE", store.FilePath, settings.ClientId),
            Startup = new StartupOptions(serverUrl),
            Updater = installedAt is null ? DesktopUpdater.Create(api, ClientInfo.CurrentVersion)
                : new DesktopUpdater(api, ReleaseKeys.Embedded().Add("teste", ReleasePackages.Key.ExportSubjectPublicKeyInfoPem()),
                    ClientInfo.CurrentVersion, installedAt, System.Runtime.InteropServices.RuntimeInformation.RuntimeIdentifier, startProcess: false),
            Trust = trust,
        };
        Window = new MainWindowViewModel(Services);
    }

    public string Folder { get; } = Directory.CreateTempSubdirectory("solretor-till").FullName;
    public AppServices Services { get; }
    public MainWindowViewModel Window { get; }
    public string? Copied { get; private set; }
    public string? TextToOpen { get; set; }
    public byte[]? BytesToOpen { get; set; }
    public List<string> Saved { get; } = [];

    /// <summary>Connects the window's connection screen to the server and confirms it.</summary>
    public async Task ConnectAsync(ServerFixture server)
    {
        var connection = Window.ShowConnection(server.Client.BaseAddress!.ToString());
        await connection.TestConnectionCommand.ExecuteAsync(null);
        Assert.True(connection.CanContinue, connection.ErrorMessage);
        connection.SaveAndContinueCommand.Execute(null);
    }

    /// <summary>Types the password on the keypad and signs in from the login screen.</summary>
    public static async Task TypeAndSignInAsync(LoginViewModel login, string password)
    {
        foreach (var key in password) login.AppendDigitCommand.Execute(key.ToString());
        await login.LoginCommand.ExecuteAsync(null);
    }

    /// <summary>
    /// Signs in through connection and login screens and returns a shell that is not started: no live
    /// event reloads a page while the test reads it (the started shell is the login test's).
    /// </summary>
    public async Task<ShellViewModel> ShellAsync(ServerFixture server)
    {
        ServerInfoResponse? info = null;
        var connection = new ConnectionViewModel(Services, server.Client.BaseAddress!.ToString(), i => info = i);
        await connection.TestConnectionCommand.ExecuteAsync(null);
        connection.SaveAndContinueCommand.Execute(null);
        UserContext? context = null;
        var login = new LoginViewModel(Services, info!, c => context = c, () => { }) { Login = ServerFixture.OwnerLogin };
        await TypeAndSignInAsync(login, ServerFixture.OwnerPassword);
        Assert.True(context is not null, login.ErrorMessage);
        return new ShellViewModel(Services, context, _ => { });
    }

    /// <summary>The page the shell shows, once loaded.</summary>
    public static async Task<T> PageAsync<T>(ShellViewModel shell) where T : IPageViewModel
    {
        var page = Assert.IsType<T>(shell.CurrentPage);
        await page.LoadAsync();
        return page;
    }

    public Task SetTextAsync(string? text)
    {
        Copied = text;
        return Task.CompletedTask;
    }

    public Task<string?> SaveTextFileAsync(string title, string suggestedName, FileTypeFilter filter, string text) =>
        SaveBinaryFileAsync(title, suggestedName, filter, System.Text.Encoding.UTF8.GetBytes(text));

    public async Task<string?> SaveBinaryFileAsync(string title, string suggestedName, FileTypeFilter filter, byte[] content)
    {
        var path = Path.Combine(Folder, suggestedName);
        await File.WriteAllBytesAsync(path, content);
        Saved.Add(path);
        return path;
    }

    public Task<string?> OpenTextFileAsync(string title, FileTypeFilter filter) => Task.FromResult(TextToOpen);

    public Task<byte[]?> OpenBinaryFileAsync(string title, FileTypeFilter filter) => Task.FromResult(BytesToOpen);

    public async ValueTask DisposeAsync()
    {
        await Services.DisposeAsync();
        Directory.Delete(Folder, recursive: true);
    }

    /// <summary>A tag that keeps one test's names apart from another's on a shared server.</summary>
    public static string Tag() => Guid.NewGuid().ToString("N")[..5].ToUpperInvariant();
}

/// <summary>What a test sets up on the server through its routes before the screens take over.</summary>
public static class Arrange
{
    public static Task<T> ArrangeAsync<T>(this HttpClient owner, string url, object? body = null, HttpMethod? method = null) =>
        owner.Call<T>(method ?? HttpMethod.Post, url, body ?? new { }, DiningCalls.Key());
}

/// <summary>A new installation: the first-run setup is left to the test.</summary>
public sealed class NewServerFixture : ServerFixture
{
    protected override bool RunsSetup => false;
}

/// <summary>A server that also listens on HTTPS with its own authority, on a free port.</summary>
public sealed class SecureServerFixture : ServerFixture
{
    private static int FreePort()
    {
        using var listener = new TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        return ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
    }

    protected override IEnumerable<string> Settings => ["Solretor:Tls:Enabled=true", $"Solretor:Tls:HttpsPort={FreePort()}"];
}

/// <summary>A server for tills that sign in more than ten times a minute from one address (the tests').</summary>
public class TillServerFixture : ServerFixture
{
    protected override IEnumerable<string> Settings => ["Solretor:Security:LoginAttemptsPerMinutePerAddress=100"];
}

/// <summary>A server with the card-terminal and Pix-bank simulators, approving at once.</summary>
public sealed class PaymentsServerFixture : TillServerFixture
{
    protected override IEnumerable<string> Settings =>
    [
        .. base.Settings,
        "Solretor:Payments:Terminal=simulator",
        "Solretor:Payments:Bank=simulator",
        "Solretor:Payments:Simulator:ApproveAfterSeconds=0",
        "Solretor:Payments:PollSeconds=1",
    ];
}

/// <summary>One thread for a test's continuations, as the window's UI thread: a load a screen starts
/// without awaiting it never races the test reading that screen.</summary>
public sealed class UiThread : SynchronizationContext
{
    private readonly BlockingCollection<(SendOrPostCallback Callback, object? State)> queue = new();

    public override void Post(SendOrPostCallback d, object? state)
    {
        // After the test ends, what a forgotten load still posts is dropped.
        try { queue.Add((d, state)); }
        catch (InvalidOperationException) { }
    }

    public override SynchronizationContext CreateCopy() => this;

    public static void Run(Func<Task> test)
    {
        var previous = Current;
        var ui = new UiThread();
        SetSynchronizationContext(ui);
        try
        {
            var running = test();
            running.ContinueWith(_ => ui.queue.CompleteAdding(), TaskScheduler.Default);
            foreach (var (callback, state) in ui.queue.GetConsumingEnumerable()) callback(state);
            running.GetAwaiter().GetResult();
        }
        finally
        {
            SetSynchronizationContext(previous);
        }
    }
}
