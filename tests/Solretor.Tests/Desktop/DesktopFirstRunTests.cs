/*
 * Covers the desktop's first screens, run on the UI thread, with each class on its own server
 * fixture: the connection screen, first-time setup of a new installation, and the keypad login
 * with the shell it opens. Each test builds a Till whose window moves from screen to screen as
 * commands succeed. Its settings store is read back to confirm what was persisted.
 */
using Avalonia.Input;
using Solretor.Contracts;
using Solretor.Desktop.Services;
using Solretor.Desktop.ViewModels;
using Solretor.Tests.Server;

namespace Solretor.Tests.Desktop;

/// <summary>D1: the connection screen tests an address, pins the server's authority and saves.</summary>
public sealed class DesktopConnectionTests(SecureServerFixture server) : IClassFixture<SecureServerFixture>
{
    [Fact]
    public void Connection_tests_the_address_switches_to_the_secure_one_and_saves() => UiThread.Run(async () =>
    {
        await using var till = new Till();
        // Testing this address fails with the default unreachable message, and saving stays
        // disabled because no test has succeeded.
        var connection = till.Window.ShowConnection("http://127.0.0.1:1");
        await connection.TestConnectionCommand.ExecuteAsync(null);
        Assert.Equal(ServerUnreachableException.DefaultMessage, connection.ErrorMessage);
        Assert.False(connection.SaveAndContinueCommand.CanExecute(null));

        // The fixture's plain address gets a secure offer. Accepting it rewrites ServerUrl to an
        // https loopback address and puts the code shown to the operator into the info message.
        connection.ServerUrl = server.Client.BaseAddress!.ToString();
        await connection.TestConnectionCommand.ExecuteAsync(null);
        Assert.True(connection.HasSecureOffer, connection.ErrorMessage);
        await connection.UseSecureConnectionCommand.ExecuteAsync(null);
        Assert.True(connection.ErrorMessage is null, connection.ErrorMessage);
        Assert.StartsWith("https://127.0.0.1:", connection.ServerUrl);
        Assert.Contains(connection.SecureCodeText, connection.InfoMessage);

        // Saving moves the window to login and stores the URL, the installation id the server
        // reported, and the authority certificate. The certificate is compared by raw bytes after
        // a round trip through its settings form.
        connection.SaveAndContinueCommand.Execute(null);
        Assert.IsType<LoginViewModel>(till.Window.CurrentScreen);
        var saved = till.Services.Settings.Load();
        Assert.Equal(connection.ServerUrl, saved.ServerUrl);
        Assert.Equal(connection.Info!.InstallationId, saved.PinnedInstallationId);
        Assert.Equal(till.Services.Trust.Authority!.RawData, ServerTrust.FromSettings(saved.PinnedAuthority)!.RawData);

        // Another installation answers at the saved address: the till stops at the warning until trusted.
        till.Services.Settings.Save(saved with { PinnedInstallationId = Guid.NewGuid(), PinnedInstallationName = "Bar Antigo" });
        // Restarting with a pinned id that differs from the server's stops the window on the
        // connection screen, with a warning naming the expected installation. TrustServerCommand
        // then pins the id and name the server reports, which brings the id back to the value
        // first saved and keeps the URL.
        await till.Window.StartAsync();
        var changed = Assert.IsType<ConnectionViewModel>(till.Window.CurrentScreen);
        Assert.StartsWith("Atenção: este servidor não é o que este terminal conhece. Esperado: \"Bar Antigo\"", changed.MismatchWarning);
        // Both saving and switching to the secure address are blocked while the mismatch warning
        // stands.
        Assert.False(changed.SaveAndContinueCommand.CanExecute(null) || changed.UseSecureConnectionCommand.CanExecute(null));
        changed.TrustServerCommand.Execute(null);
        Assert.IsType<LoginViewModel>(till.Window.CurrentScreen);
        var trusted = till.Services.Settings.Load();
        Assert.Equal((saved.ServerUrl, saved.PinnedInstallationId, changed.Info!.InstallationName), (trusted.ServerUrl, trusted.PinnedInstallationId, trusted.PinnedInstallationName));
    });
}

/// <summary>D2: a new installation is set up from the desktop, and the recovery key is kept.</summary>
public sealed class DesktopSetupTests(NewServerFixture server) : IClassFixture<NewServerFixture>
{
    [Fact]
    public void Setup_creates_the_restaurant_and_holds_until_the_key_is_kept() => UiThread.Run(async () =>
    {
        await using var till = new Till();
        await till.ConnectAsync(server);
        var setup = Assert.IsType<SetupViewModel>(till.Window.CurrentScreen);
        // A made-up setup code is refused, and the form stays shown so it can be retried. The real
        // code is then read, trimmed, from setup-code.txt in the server's data directory.
        setup.SetupCode = "000000";
        setup.RestaurantName = "Bar da Esquina";
        setup.OwnerName = "Rosa Lima";
        // The login is entered with surrounding spaces and a capital letter. The login screen
        // later shows it trimmed and lowercased.
        setup.OwnerLogin = " Rosa ";
        setup.OwnerPassword = setup.ConfirmPassword = "senha-forte-1";
        await setup.SetupCommand.ExecuteAsync(null);
        Assert.True(setup.HasError);
        Assert.True(setup.ShowForm);

        setup.SetupCode = File.ReadAllText(Path.Combine(server.DataDirectory, "setup-code.txt")).Trim();
        await setup.SetupCommand.ExecuteAsync(null);
        Assert.True(setup.HasRecoveryKey, setup.ErrorMessage);
        // Once the recovery key is shown, Continue stays disabled until RecoveryKeyKept is set.
        // Copying puts the key on the till's clipboard, and saving writes it into
        // solretor-chave-de-recuperacao.txt in the till's folder.
        Assert.False(setup.ContinueCommand.CanExecute(null));
        await setup.CopyRecoveryKeyCommand.ExecuteAsync(null);
        Assert.Equal(setup.RecoveryKey, till.Copied);
        await setup.SaveRecoveryKeyCommand.ExecuteAsync(null);
        Assert.Contains(setup.RecoveryKey!, File.ReadAllText(Path.Combine(till.Folder, "solretor-chave-de-recuperacao.txt")));

        setup.RecoveryKeyKept = true;
        setup.ContinueCommand.Execute(null);
        var login = Assert.IsType<LoginViewModel>(till.Window.CurrentScreen);
        Assert.Equal("rosa", login.Login);
    });
}

/// <summary>D3 and D4: the keypad login, the shell's sections by permission, its banners, logout.</summary>
public sealed class DesktopLoginTests(TillServerFixture server) : IClassFixture<TillServerFixture>
{
    [Fact]
    public void Login_refuses_a_wrong_password_and_signs_the_owner_in() => UiThread.Run(async () =>
    {
        await using var till = new Till();
        await till.ConnectAsync(server);
        var login = Assert.IsType<LoginViewModel>(till.Window.CurrentScreen);
        login.Login = ServerFixture.OwnerLogin;
        // Top-row digits and number-pad digits are both taken, and Back erases the last one, so 1,
        // 2, 3, 9, Back leaves "123". A letter key is not handled and returns false.
        foreach (var key in (Key[])[Key.D1, Key.NumPad2, Key.D3, Key.D9, Key.Back]) Assert.True(login.HandleLoginKey(key));
        Assert.False(login.HandleLoginKey(Key.A));
        Assert.Equal("123", login.Password);
        // Enter starts the login command without waiting for it, so the test awaits its
        // ExecutionTask. With the wrong password, the window keeps the same login screen.
        Assert.True(login.HandleLoginKey(Key.Enter));
        await login.LoginCommand.ExecutionTask!;
        Assert.Same(login, till.Window.CurrentScreen);
        Assert.Equal("Login ou senha incorretos.", login.ErrorMessage);

        while (login.BackspaceCommand.CanExecute(null)) login.BackspaceCommand.Execute(null);
        await Till.TypeAndSignInAsync(login, ServerFixture.OwnerPassword);
        var shell = Assert.IsType<ShellViewModel>(till.Window.CurrentScreen);
        Assert.Equal("Dona Rosa", shell.UserText);
        // A successful sign-in puts the operator first in the saved recent operators.
        Assert.Equal(ServerFixture.OwnerLogin, till.Services.Settings.Load().RecentOperators[0].Login);
        await shell.LogoutAsync();
    });

    [Fact]
    public void Shell_shows_the_sections_a_role_allows_and_logs_out_to_the_recent_operators() => UiThread.Run(async () =>
    {
        var owner = await server.SignInAsync();
        // The tag keeps the waiter's login and the area name unique on the shared fixture. The
        // login uses it lowercased.
        var tag = Till.Tag().ToLowerInvariant();
        await owner.ArrangeAsync<PersonResponse>("people", new PersonRequest("Beto Garçom", "beto" + tag, "senha-do-beto", RoleCodes.Waiter));
        var stage = await owner.ArrangeAsync<AreaResponse>("areas", new AreaRequest("Palco " + tag));
        // Tonight's couvert of 1500 cents on the new area is what the owner's shell later shows as
        // R$ 15,00 per person.
        var attraction = await owner.CouvertTonightAsync(stage.Id, 1500);

        await using var till = new Till();
        await till.ConnectAsync(server);
        var login = Assert.IsType<LoginViewModel>(till.Window.CurrentScreen);
        login.Login = "beto" + tag;
        await Till.TypeAndSignInAsync(login, "senha-do-beto");
        var waiter = Assert.IsType<ShellViewModel>(till.Window.CurrentScreen);
        Assert.True(waiter.CanServe);
        Assert.False(waiter.CanCash || waiter.CanManage || waiter.CanDiagnose);
        // A waiter may only serve, so asking for the cash section leaves the floor page shown.
        waiter.NavigateTo("cash");
        Assert.IsType<FloorViewModel>(waiter.CurrentPage);
        await waiter.LogoutAsync();

        login = Assert.IsType<LoginViewModel>(till.Window.CurrentScreen);
        // After logout, the loaded login screen shows the unit name and the recent operators, with
        // the waiter who just left selected.
        await login.LoadAsync();
        Assert.Equal("Matriz", login.UnitName);
        Assert.Equal("beto" + tag, Assert.Single(login.People, p => p.IsSelected).Login);
        login.Login = ServerFixture.OwnerLogin;
        await Till.TypeAndSignInAsync(login, ServerFixture.OwnerPassword);
        Assert.True(till.Window.CurrentScreen is ShellViewModel, login.ErrorMessage);
        var shell = (ShellViewModel)till.Window.CurrentScreen;
        Assert.True(shell.CanServe && shell.CanCash && shell.CanManage && shell.CanDiagnose);
        Assert.Equal("floor", shell.CurrentSection);
        // The realtime, licence and couvert banners arrive in the background. The loop polls every
        // 100 ms for up to 100 rounds, about ten seconds, before asserting each one with its
        // status text.
        for (var i = 0; i < 100 && !(shell.IsRealtimeActive && shell.IsLicenseWarning && shell.IsCouvertActive); i++) await Task.Delay(100);
        Assert.True(shell.IsRealtimeActive, shell.RealtimeStatusText);
        Assert.True(shell.IsLicenseWarning, shell.LicenseStateText);
        Assert.Equal($"Couvert artístico: Trio Forró, {attraction.StartsAt} às {attraction.EndsAt}, R$ 15,00 por pessoa", shell.CouvertStatusText);
        till.Window.NavigateCommand.Execute("cash");
        Assert.IsType<CashViewModel>(shell.CurrentPage);
        Assert.True(shell.IsCashSection);

        // Logging out through the window's command returns to login and leaves the API client
        // unauthenticated.
        await till.Window.LogoutCommand.ExecuteAsync(null);
        Assert.IsType<LoginViewModel>(till.Window.CurrentScreen);
        Assert.False(till.Services.Api.IsAuthenticated);
    });
}
