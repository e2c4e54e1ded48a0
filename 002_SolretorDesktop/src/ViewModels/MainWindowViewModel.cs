/*
 * Runs the desktop app's screen flow by replacing CurrentScreen at each step. StartAsync starts
 * connectivity and takes the server URL from the startup override, or else from saved settings. It
 * then shows the connection screen and auto-connects only when a URL is present. A confirmed
 * server leads to setup when the server requires it, otherwise to login. Finished setup returns to
 * login with the owner login filled in, and a successful login swaps in the shell. The confirmed
 * server info is kept in _server and shared across these steps.
 */
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Solretor.Contracts;
using Solretor.Desktop.Services;

namespace Solretor.Desktop.ViewModels;

public sealed partial class RecentOperatorViewModel(string login, string displayName, string? role) : ObservableObject
{
    public string Login { get; } = login;
    public string DisplayName { get; } = displayName;
    /// <summary>
    /// Uses the first character of the trimmed name, uppercased in the current culture, so " ana "
    /// gives "A"; a blank name gives "?".
    /// </summary>
    public string Initial { get; } = displayName.Trim().Length > 0 ? displayName.Trim()[..1].ToUpper(System.Globalization.CultureInfo.CurrentCulture) : "?";
    public string RoleText { get; } = role is null ? string.Empty : Labels.Role(role);
    /// <summary>
    /// Without a role this is just the login; with one it is the login, a middle dot, then the
    /// uppercased role label.
    /// </summary>
    public string DetailsText { get; } = role is null ? login : $"{login} · {Labels.Role(role).ToUpperInvariant()}";
    public string AccessibleName { get; } = $"Entrar como {displayName}{(role is null ? string.Empty : $", {Labels.Role(role)}")}";

    [ObservableProperty] private bool _isSelected;
}

public sealed partial class MainWindowViewModel : ViewModelBase
{
    private readonly AppServices _services;
    private ServerInfoResponse? _server;

    /// <summary>
    /// Changing the screen re-evaluates both commands' CanExecute, because HasShell depends on
    /// which screen is current.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(NavigateCommand))]
    [NotifyCanExecuteChangedFor(nameof(LogoutCommand))]
    private ViewModelBase? _currentScreen;

    public MainWindowViewModel(AppServices services)
    {
        _services = services;
    }

    public ShellViewModel? Shell => CurrentScreen as ShellViewModel;
    public string WindowTitle => "Solretor — Caixa";

    public async Task StartAsync()
    {
        _services.Connectivity.Start();
        var settings = _services.Settings.Load();
        var url = _services.Startup.ServerUrlOverride ?? settings.ServerUrl;
        var screen = ShowConnection(url);
        // A blank URL leaves the connection screen waiting for manual input instead of attempting
        // a connection.
        if (!string.IsNullOrWhiteSpace(url))
        {
            await screen.AutoConnectAsync();
        }
    }

    public ConnectionViewModel ShowConnection(string? url, string? message = null)
    {
        var screen = new ConnectionViewModel(_services, url, OnServerConfirmed);
        if (message is not null)
        {
            screen.InfoMessage = message;
        }
        CurrentScreen = screen;
        return screen;
    }

    private void OnServerConfirmed(ServerInfoResponse info)
    {
        _server = info;
        if (info.SetupRequired)
        {
            ShowSetup();
            return;
        }
        ShowLogin(null);
    }

    private void ShowSetup()
    {
        CurrentScreen = new SetupViewModel(
            _services,
            _server!,
            OnSetupDone,
            () => ShowConnection(_services.Api.BaseAddress?.ToString()));
    }

    private void OnSetupDone(string ownerLogin)
    {
        // Stores a copy with SetupRequired cleared, so the server info later handed to login
        // reflects the finished setup.
        _server = _server! with { SetupRequired = false };
        ShowLogin("Restaurante criado. Entre com o usuário e a senha do proprietário.", ownerLogin);
    }

    private void ShowLogin(string? message) => ShowLogin(message, null);

    private void ShowLogin(string? message, string? login)
    {
        // Login needs confirmed server info, so without it the flow falls back to the connection
        // screen using the API's current base address.
        if (_server is null)
        {
            ShowConnection(_services.Api.BaseAddress?.ToString());
            return;
        }
        var screen = new LoginViewModel(
            _services,
            _server,
            OnLoggedIn,
            () => ShowConnection(_services.Api.BaseAddress?.ToString()))
        {
            InfoMessage = message,
        };
        if (login is not null)
        {
            screen.Login = login;
        }
        CurrentScreen = screen;
        // Loading is not awaited, so the login screen is shown at once and fills in when LoadAsync
        // completes.
        _ = screen.LoadAsync();
    }

    private void OnLoggedIn(UserContext context)
    {
        var shell = new ShellViewModel(_services, context, ShowLogin);
        CurrentScreen = shell;
        shell.Start();
    }

    private bool HasShell() => Shell is not null;

    [RelayCommand(CanExecute = nameof(HasShell))]
    private void Navigate(string? target) => Shell?.NavigateTo(target);

    [RelayCommand(CanExecute = nameof(HasShell))]
    private Task LogoutAsync() => Shell?.LogoutAsync() ?? Task.CompletedTask;
}

public sealed record UserContext(MeResponse Me, UnitSummary? Unit, ServerInfoResponse Server)
{
    /// <summary>
    /// A null permission list counts as having no permissions.
    /// </summary>
    public bool Can(string permission) => Me.Permissions?.Contains(permission) == true;
    /// <summary>
    /// True if at least one permission matches; an empty argument list gives false.
    /// </summary>
    public bool CanAny(params string[] permissions) => permissions.Any(Can);
    public bool IsOwner => Me.Roles?.Contains("OWNER") == true;
}
