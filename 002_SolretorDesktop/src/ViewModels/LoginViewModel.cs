using System.Collections.ObjectModel;
using Avalonia.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Solretor.Contracts;
using Solretor.Desktop.Services;
using Solretor.Licensing;

namespace Solretor.Desktop.ViewModels;

/// <summary>
/// The login screen: who, at which unit — the glance you take before signing on —, the previous
/// operators as entry shortcuts and a keypad for the PIN. The unit is chosen automatically (the
/// terminal's when you are linked to one, otherwise your first one).
/// </summary>
public sealed partial class LoginViewModel : ViewModelBase
{
    /// <summary>Quantos operadores anteriores ficam lembrados neste terminal.</summary>
    private const int RememberedOperators = 4;

    /// <summary>Longest PIN the keypad accepts.</summary>
    private const int MaxLength = 64;

    private readonly AppServices _services;
    private readonly ServerInfoResponse _server;
    private readonly Action<UserContext> _onLoggedIn;
    private readonly Action _onChangeServer;
    private IReadOnlyList<RecentOperator> _history = [];

    /// <summary>The operators offered as shortcuts on the keypad.</summary>
    public ObservableCollection<RecentOperatorViewModel> People { get; } = [];

    public LoginViewModel(
        AppServices services,
        ServerInfoResponse server,
        Action<UserContext> onLoggedIn,
        Action onChangeServer)
    {
        _services = services;
        _server = server;
        _onLoggedIn = onLoggedIn;
        _onChangeServer = onChangeServer;

        Login = string.Empty;
        Password = string.Empty;
        LoadRecent(services.Settings.Load());
        services.Connectivity.Changed += OnConnectivityChanged;
    }

    /// <summary>
    /// The login's first fetch: the terminal's welcome, then whether the server announces a new
    /// build of the desk.
    /// </summary>
    public async Task LoadAsync()
    {
        try
        {
            // Apply also rebuilds the shortcuts, so the server roster replaces the demo or
            // remembered operators once the answer arrives.
            Apply(await _services.Api.GetTerminalWelcomeAsync(CancellationToken.None));
        }
        catch (Exception exception) when (exception is ApiException or ServerUnreachableException)
        {
            // Nothing to show about the shift; the fields above the neck already carry the facts.
            Welcome = null;
        }

        // The update check runs whether or not the welcome loaded; it handles its own network
        // failures.
        await CheckDesktopUpdateAsync();
    }

    /// <summary>
    /// A new cashier-desk release announced by the server, or <c>null</c> while the desk is current. Installing
    /// waits for the operator's command.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasDesktopUpdate), nameof(DesktopUpdateText))]
    public partial DesktopReleaseResponse? DesktopUpdate { get; set; }

    public bool HasDesktopUpdate => DesktopUpdate is not null;

    public string DesktopUpdateText
        => DesktopUpdate is { } release
            ? $"Nova versão do caixa no servidor: {release.Version} (esta é {_services.Client.AppVersion})."
            : string.Empty;

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(UpdateDesktopCommand))]
    public partial bool IsUpdatingDesktop { get; set; }

    [ObservableProperty]
    public partial string? DesktopUpdateError { get; set; }

    /// <summary>
    /// Asks only whether the server announces a new build of the desk.
    /// </summary>
    private async Task CheckDesktopUpdateAsync()
    {
        // No updater configured means this desk does not self-update, and DesktopUpdate stays
        // null.
        if (_services.Updater is not { } updater)
        {
            return;
        }

        try
        {
            DesktopUpdate = await updater.CheckAsync(CancellationToken.None);
        }
        catch (Exception exception) when (exception is ApiException or ServerUnreachableException)
        {
            // Nothing to announce; the counter work is the same as it was.
            DesktopUpdate = null;
        }
    }

    /// <summary>
    /// The desk's own install: the release is installed, then the desk restarts on the new build
    /// and this instance exits so its files free up.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanUpdateDesktop))]
    private async Task UpdateDesktopAsync()
    {
        // The command can still run after DesktopUpdate has been cleared, so both the updater and
        // the release are checked again here.
        if (_services.Updater is not { } updater || DesktopUpdate is not { } release)
        {
            return;
        }

        IsUpdatingDesktop = true;
        DesktopUpdateError = null;

        try
        {
            await updater.InstallAsync(release, CancellationToken.None);
            AppLog.Info($"Caixa atualizado para {release.Version}; reiniciando.");
            // Restart is called only after the install succeeds, and Exit follows it; a failure
            // inside InstallAsync ends in the catch block below and the desk keeps running.
            updater.Restart();
            _services.Exit();
        }
        catch (Exception exception)
            when (exception is ApiException or ServerUnreachableException
                or ReleaseVerificationException or IOException or UnauthorizedAccessException)
        {
            AppLog.Error("Atualização do caixa falhou", exception);
            DesktopUpdateError = $"A atualização não foi feita: {exception.Message}";
        }
        finally
        {
            // Clearing this in finally re-enables the command after a failure, so the operator can
            // try again.
            IsUpdatingDesktop = false;
        }
    }

    private bool CanUpdateDesktop() => !IsUpdatingDesktop;

    /// <summary>The operator's login; a shortcut or the last access on this terminal fills it.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(LoginButtonText)), NotifyCanExecuteChangedFor(nameof(LoginCommand))]
    public partial string Login { get; set; }

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(LoginCommand), nameof(BackspaceCommand))]
    public partial string Password { get; set; }

    /// <summary>The installation's operational name — the identity at the top of the screen.</summary>
    public string InstallationName => _server.InstallationName ?? _server.Product;

    /// <summary>The terminal's machine name — “este computador”.</summary>
    public string TerminalName => _services.Client.MachineName;

    /// <summary>The machine doing the connecting, as a glance under the brand.</summary>
    public string ServerAddressText
        => _services.Api.BaseAddress is { } address ? ServerAddress.Display(address) : "—";

    /// <summary>The desk's own version — so a support call can be read against this build.</summary>
    public string ClientVersion => $"v{_services.Client.AppVersion}";

    /// <summary>License state as a label: <c>Válida</c>, or the state itself.</summary>
    public string LicenseText => Labels.LicenseState(_server.LicenseState);

    /// <summary>True for every known state but <c>Válida</c> — the warning line then shows in full.</summary>
    public bool IsLicenseWarning => _server.LicenseState is not "VALID" and not null;

    /// <summary>The warning under the title, shown only when the license needs attention.</summary>
    public string LicenseWarning => IsLicenseWarning ? $"Licença do servidor: {LicenseText}" : string.Empty;

    /// <summary>True when the warning line has something to say.</summary>
    public bool HasLicenseWarning => !string.IsNullOrEmpty(LicenseWarning);

    public string ServerText => $"{InstallationName} · {ServerAddressText}";

    public bool IsDemo => _server.Edition == "DEMO";

    /// <summary>The demo note points at the operator shortcuts and the shared demo password.</summary>
    public string DemoNote => IsDemo
        ? $"Servidor de demonstração: dados fictícios, nada aqui é de um restaurante real. Toque num operador para entrar (senha {_server.Demo?.Password})."
        : string.Empty;

    /// <summary>The server glance under the title — the moment of truth about the link.</summary>
    [ObservableProperty]
    public partial string ServerStatusText { get; set; } = "○ verificando servidor";

    /// <summary>Drives the badge tone in the view: the link to the server is up.</summary>
    [ObservableProperty]
    public partial bool IsServerConnected { get; set; }

    /// <summary>Drives the badge tone in the view: the link to the server is down.</summary>
    [ObservableProperty]
    public partial bool IsServerUnreachable { get; set; }

    /// <summary>The back-office's welcome — the unit, the shift, the attraction; null until the answer lands.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(
        nameof(UnitName), nameof(HasShift), nameof(ShiftText), nameof(ShiftSinceText),
        nameof(HasAttraction), nameof(AttractionText), nameof(AttractionWindowText),
        nameof(HasSignedIn), nameof(SignedInText), nameof(HouseText), nameof(HasHouse),
        nameof(HasPendingPrint), nameof(PendingPrintText), nameof(HasUnitName),
        nameof(ShiftRowText), nameof(AttractionRowText), nameof(TakeoverNote), nameof(HasTakeoverNote))]
    public partial TerminalWelcomeResponse? Welcome { get; set; }

    public string UnitName => Welcome?.UnitName ?? string.Empty;

    public bool HasUnitName => !string.IsNullOrEmpty(UnitName);

    public bool HasShift => Welcome?.Shift is not null;

    public string ShiftText
        => Welcome?.Shift is { } shift ? $"{shift.RegisterName} · {shift.OpenedByName}" : "Nenhum caixa aberto";

    public string ShiftSinceText
        => Welcome?.Shift is { } shift ? $"aberto às {Labels.Time(shift.OpenedAt)}" : string.Empty;

    public bool HasAttraction => Welcome?.Attraction is not null;

    public string AttractionText => Welcome?.Attraction?.Name ?? "Sem atração hoje";

    public string AttractionWindowText
        => Welcome?.Attraction is { } attraction
            ? $"{attraction.StartsAt} – {attraction.EndsAt} · {Money.Format(attraction.AmountCents)} por pessoa"
            : string.Empty;

    /// <summary>Who is already signed in on the terminal.</summary>
    public bool HasSignedIn => Welcome?.SignedIn is not null;

    public string SignedInText
        => Welcome?.SignedIn is { } person
            ? $"{person.DisplayName}{(person.RoleCode is { } role ? $" · {Labels.Role(role)}" : string.Empty)} desde {Labels.Time(person.SinceAt)}"
            : string.Empty;

    /// <summary>The unit's house: the service sessions still open.</summary>
    public bool HasHouse => Welcome is not null;

    public string HouseText
        => Welcome is { OpenServiceSessions: var count }
            ? count == 1 ? "1 atendimento aberto" : $"{count} atendimentos abertos"
            : string.Empty;

    /// <summary>
    /// Shown only for one or more jobs, although PendingPrintText is also written for zero.
    /// </summary>
    public bool HasPendingPrint => Welcome?.PendingPrintJobs is > 0;

    public string PendingPrintText
        => Welcome is { PendingPrintJobs: var count }
            ? count == 1 ? "1 impressão pendente" : $"{count} impressões pendentes"
            : string.Empty;

    public string ShiftRowText
        => Welcome?.Shift is { } shift ? $"{shift.RegisterName} aberto às {Labels.Time(shift.OpenedAt)}" : "nenhum caixa aberto";

    public string AttractionRowText
        => Welcome?.Attraction is { } attraction ? $"{attraction.Name} · {attraction.StartsAt}" : "sem atração";

    /// <summary>
    /// Who you are about to sit behind the counter of — named before the operator is chosen,
    /// so nobody walks up to a busy terminal and logs it out without noticing.
    /// </summary>
    public string TakeoverNote
    {
        get
        {
            // Three cases: no answer yet gives an empty string, an answer without a shift gives
            // the "nobody open" text, and an open shift names who is being taken over.
            if (Welcome is not { Shift: { } shift })
            {
                // No answer yet is not news; a real answer with nothing open deserves saying so.
                return Welcome is null
                    ? string.Empty
                    : "Nenhum caixa está aberto nesta unidade. Quem entrar com permissão de caixa pode abrir o turno.";
            }

            return $"Ao entrar, você assume o caixa {shift.RegisterName}, aberto por {shift.OpenedByName}. " +
                "Para abrir outro turno, feche o atual primeiro.";
        }
    }

    public bool HasTakeoverNote => !string.IsNullOrEmpty(TakeoverNote);

    public bool HasPeople => People.Count > 0;

    /// <summary>Carries the selected operator, so the keypad reads as someone signing back in.</summary>
    public string LoginButtonText
    {
        get
        {
            var name = People.FirstOrDefault(p => p.IsSelected)?.DisplayName;
            return string.IsNullOrWhiteSpace(name) ? "Entrar" : $"Entrar como {name}";
        }
    }

    /// <summary>Last sign-in seen on this terminal, even when that operator is not in the current roster.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasLastAccess))]
    public partial string? LastAccessText { get; set; }

    public bool HasLastAccess => !string.IsNullOrEmpty(LastAccessText);

    [RelayCommand]
    private void SelectOperator(RecentOperatorViewModel? operator_)
    {
        if (operator_ is null)
        {
            return;
        }

        Login = operator_.Login;
        // On a demo server, picking an operator also fills the shared demo password so one tap is
        // enough to sign in. On other servers it clears any PIN typed for the previous person.
        Password = IsDemo ? _server.Demo?.Password ?? string.Empty : string.Empty;
        MarkSelected();
    }

    [RelayCommand]
    private void AppendDigit(string? digit)
    {
        // Null or empty input is ignored, and typing stops at MaxLength (64) characters.
        if (!string.IsNullOrEmpty(digit) && Password.Length < MaxLength)
        {
            Password += digit;
        }
    }

    private bool CanBackspace() => Password.Length > 0;

    /// <summary>
    /// CanBackspace guarantees the password is not empty, so removing the last character never runs
    /// on an empty string.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanBackspace))]
    private void Backspace() => Password = Password[..^1];

    /// <summary>
    /// A key that reaches the screen works the keypad: a digit is typed, Backspace removes the last
    /// character and Enter signs in. Returns whether the key was used.
    /// </summary>
    public bool HandleLoginKey(Key key)
    {
        if (key is >= Key.D0 and <= Key.D9 or >= Key.NumPad0 and <= Key.NumPad9)
        {
            AppendDigit((key >= Key.NumPad0 ? key - Key.NumPad0 : key - Key.D0).ToString());
            return true;
        }
        var command = key switch { Key.Back => BackspaceCommand, Key.Enter => LoginCommand, _ => null };
        if (command?.CanExecute(null) != true)
        {
            return false;
        }
        command.Execute(null);
        return true;
    }

    /// <summary>
    /// The login is checked after trimming whitespace; the password is not trimmed, so it is sent
    /// exactly as typed.
    /// </summary>
    private bool CanLogin() => !string.IsNullOrWhiteSpace(Login) && !string.IsNullOrEmpty(Password);

    [RelayCommand(CanExecute = nameof(CanLogin))]
    private async Task LoginAsync()
    {
        UserContext? context = null;

        await RunAsync(async () =>
        {
            await _services.Api.LoginAsync(Login.Trim(), Password, _services.Client.MachineName, CancellationToken.None);

            var me = await _services.Api.GetMeAsync(CancellationToken.None);
            // Uses the user's own unit when it is among the available ones, otherwise the first
            // available; null only when no unit is available at all.
            var unit = me.AvailableUnits?.FirstOrDefault(u => u.Id == me.RestaurantUnitId)
                       ?? me.AvailableUnits?.FirstOrDefault();
            // At this point the server already holds a session, so returning without logging out
            // would leave a signed-in session with no unit.
            if (unit is null)
            {
                // Logged in but with nowhere to work: close the session and explain.
                await _services.Api.LogoutAsync(CancellationToken.None);
                ErrorMessage = "Seu usuário não tem acesso a nenhuma unidade deste servidor.";
                return;
            }

            // Set before the context is built so that later API calls are scoped to the chosen
            // unit.
            _services.Api.UnitId = unit.Id;
            context = new UserContext(me, unit, _server);
        }, silent: true);

        // The context stays null when the call failed or the user had no unit; only a complete
        // sign-in reaches this block and leaves the screen.
        if (context is not null)
        {
            Remember(context.Me);
            Password = string.Empty;
            // Unsubscribes from connectivity events before handing off, so this screen stops
            // reacting to connectivity changes once it is no longer shown.
            Detach();
            _onLoggedIn(context);
        }
    }

    [RelayCommand]
    private void ChangeServer()
    {
        Detach();
        _onChangeServer();
    }

    internal void Detach() => _services.Connectivity.Changed -= OnConnectivityChanged;

    private void LoadRecent(DesktopSettings settings)
    {
        _history = settings.RecentOperators;
        FillPeople();
        // The most recent entry fills the login, which also preselects that operator's shortcut.
        if (_history.FirstOrDefault() is { } last)
        {
            LastAccessText = $"{last.DisplayName} · {Labels.DateTime(last.LastSignedInAt)}";
            Login = last.Login;
        }
        // Sets the status from the current state, since Changed fires only on later changes.
        UpdateServerStatus();
    }

    /// <summary>
    /// Guarda a resposta do servidor e refaz os atalhos a partir da lista de operadores dela.
    /// </summary>
    private void Apply(TerminalWelcomeResponse welcome)
    {
        Welcome = welcome;
        FillPeople();
    }

    private void FillPeople()
    {
        // Maps each remembered login to its recency rank (0 = most recent), compared without
        // regard to case. ToDictionary throws on duplicate keys, so this relies on the history
        // holding each login once, which Remember keeps by dropping any earlier entry for the same
        // login.
        var order = _history
            .Select((o, index) => (o.Login, index))
            .ToDictionary(x => x.Login, x => x.index, StringComparer.OrdinalIgnoreCase);

        // The roster, when the back-office knows it; otherwise the demo operators, and
        // otherwise the operators remembered here. Remembered operators come first, the
        // rest in alphabetical order.
        IEnumerable<RecentOperatorViewModel> people =
            Welcome?.Operators is { Count: > 0 } roster
                ? roster.Select(o => new RecentOperatorViewModel(o.Login, o.DisplayName, o.RoleCode))
                : _server.Demo?.Operators is { Count: > 0 } demoRoster
                    ? demoRoster.Select(o => new RecentOperatorViewModel(o.Login, o.DisplayName, o.RoleCode))
                    : _history.Select(o => new RecentOperatorViewModel(o.Login, o.DisplayName, o.Role));

        People.Clear();
        // Remembered operators sort by their history rank; everyone else gets int.MaxValue and
        // falls to the end, ordered by display name. Example: history [ana, joao] and roster {bia,
        // joao, ana} gives ana, joao, bia.
        foreach (var person in people
                     .OrderBy(p => order.TryGetValue(p.Login, out var index) ? index : int.MaxValue)
                     .ThenBy(p => p.DisplayName, StringComparer.CurrentCultureIgnoreCase))
        {
            People.Add(person);
        }

        MarkSelected();
    }

    private void Remember(MeResponse me)
    {
        // Reloads settings from storage rather than using the copy read at construction, so the
        // save only replaces RecentOperators and keeps whatever else is stored.
        var settings = _services.Settings.Load();
        var entry = new RecentOperator(Login.Trim(), me.DisplayName, me.Roles?.FirstOrDefault(), DateTimeOffset.UtcNow);
        // Drops any earlier entry for this login, puts the new one first and keeps at most
        // RememberedOperators (4). Signing in again as an existing operator moves them to the top
        // instead of adding a duplicate.
        var history = settings.RecentOperators
            .Where(o => !string.Equals(o.Login, entry.Login, StringComparison.OrdinalIgnoreCase))
            .Prepend(entry)
            .Take(RememberedOperators)
            .ToList();

        _services.Settings.Save(settings with { RecentOperators = history });
    }

    private void MarkSelected()
    {
        // Comparado sem diferenciar maiúsculas: o login lembrado pode vir com outra capitalização.
        foreach (var person in People)
        {
            // Each call sets the flag on every shortcut, so at most those matching the trimmed
            // login stay selected.
            person.IsSelected = string.Equals(person.Login, Login.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        OnPropertyChanged(nameof(LoginButtonText));
        // HasPeople is a computed property that the collection does not announce, so it is raised
        // here after every rebuild.
        OnPropertyChanged(nameof(HasPeople));
    }

    /// <summary>
    /// The event may be raised off the UI thread, so the update is posted to the UI before the
    /// bound properties change.
    /// </summary>
    private void OnConnectivityChanged(object? sender, EventArgs e)
        => _services.Ui.Post(UpdateServerStatus);

    private void UpdateServerStatus()
    {
        var reachability = _services.Connectivity.State;
        IsServerConnected = reachability == ServerReachability.Reachable;
        IsServerUnreachable = reachability == ServerReachability.Unreachable;
        ServerStatusText = reachability switch
        {
            ServerReachability.Reachable => "● servidor conectado",
            ServerReachability.Unreachable => "▲ servidor fora de alcance",
            _ => "○ verificando servidor",
        };
    }

    /// <summary>
    /// Typing or choosing a login moves the highlight and updates the button text.
    /// </summary>
    partial void OnLoginChanged(string value) => MarkSelected();
}
