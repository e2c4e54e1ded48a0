using Solretor.Desktop.Services;
using Solretor.Desktop.ViewModels;
using Solretor.Tests.Server;

namespace Solretor.Tests.Desktop;

/// <summary>
/// A <see cref="Till"/> started with the server's address, as on the command line, and signed in through
/// the connection and login screens it opens on.
/// </summary>
public sealed class Desk : IAsyncDisposable
{
    private Desk(ServerFixture server) => Till = new Till(server.Client.BaseAddress!.ToString());

    /// <summary>The services, window, clipboard and file pickers this desk signs in with.</summary>
    public Till Till { get; }
    public AppServices Services => Till.Services;
    public ShellViewModel Shell { get; private set; } = null!;

    public static async Task<Desk> SignInAsync(ServerFixture server, string login = ServerFixture.OwnerLogin,
        string password = ServerFixture.OwnerPassword)
    {
        var desk = new Desk(server);
        var window = desk.Till.Window;
        await window.StartAsync();
        var connection = Assert.IsType<ConnectionViewModel>(window.CurrentScreen);
        connection.SaveAndContinueCommand.Execute(null);
        var screen = Assert.IsType<LoginViewModel>(window.CurrentScreen);
        screen.Login = login;
        screen.Password = password;
        await screen.LoginCommand.ExecuteAsync(null);
        Assert.True(window.CurrentScreen is ShellViewModel, screen.ErrorMessage ?? connection.ErrorMessage);
        desk.Shell = window.Shell!;
        // The dispatcher here is inline, so live events would reach the page on the stream's own
        // thread, racing the commands a test awaits; the tests ask for every refresh themselves.
        await desk.Services.Realtime.StopAsync();
        return desk;
    }

    /// <summary>The shell's page for a section, loaded as the shell loads it.</summary>
    public async Task<T> OpenAsync<T>(string section) where T : ViewModelBase
    {
        Shell.NavigateTo(section);
        var page = Assert.IsType<T>(Shell.CurrentPage);
        await Until(() => !page.IsBusy);
        return page;
    }

    /// <summary>Waits for what a page does without being awaited (loads it starts on its own).</summary>
    public static Task Until(Func<bool> condition, string? what = null) => Until(() => Task.FromResult(condition()), what);

    /// <summary>Waits for the server's own background work, asking again as the screen would.</summary>
    public static async Task Until(Func<Task<bool>> condition, string? what = null)
    {
        for (var i = 0; i < 150; i++)
        {
            if (await condition()) return;
            await Task.Delay(100);
        }
        Assert.Fail(what ?? "a condição não se cumpriu a tempo");
    }

    public ValueTask DisposeAsync() => Till.DisposeAsync();
}
