/*
 * Holds the signed-in user's context, works out from permission checks which sections the user may
 * open, and swaps the current page as the user navigates. Start subscribes to realtime,
 * connectivity and session-expiry events and then shows the home page. Each event handler posts
 * its work to the UI dispatcher. The message, reconnect and unauthorized handlers return early
 * once Detach has set the ended flag. Realtime messages can trigger license and couvert refreshes
 * and are forwarded to the current page when it handles them. Both user logout and an unauthorized
 * signal detach every handler and call the logged-out callback: with null for a user logout, or
 * with a message for an expired session.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Solretor.Contracts;
using Solretor.Desktop.Services;
using Solretor.Desktop.ViewModels.Management;

namespace Solretor.Desktop.ViewModels;

public sealed partial class ShellViewModel : ViewModelBase, INavigator
{
    private readonly AppServices _services;
    private readonly Action<string?> _onLoggedOut;
    /// <summary>
    /// Set only by Detach. Callbacks already queued on the dispatcher can still run after the
    /// handlers are removed, so they check this flag before acting.
    /// </summary>
    private bool _ended;

    public ShellViewModel(AppServices services, UserContext context, Action<string?> onLoggedOut)
    {
        _services = services;
        _onLoggedOut = onLoggedOut;
        Context = context;
        // Created once and reused on every visit to the floor, while other pages are built fresh
        // on each navigation. ApplyOperation and OnCouvertChanged push later context and couvert
        // changes into it.
        Floor = new FloorViewModel(services.Api, context, this);
        // True when at least one management tab is available for this context.
        CanManage = ManagementViewModel.AvailableTabs(context).Count > 0;
        CanServe = context.Can("service.read");
        CanCash = context.Can("cash.read");
        CanDiagnose = context.Can("system.diagnostics");
        // Read once here; SetBarcodeScanner keeps this value and the stored settings in step
        // afterwards.
        BarcodeScannerEnabled = services.Settings.Load().BarcodeScanner;
        LicenseStateText = Labels.LicenseState(context.Server.LicenseState);
        // At startup a missing state does not raise the warning; ApplyLicense later treats
        // anything but "VALID" as a warning.
        IsLicenseWarning = context.Server.LicenseState is not ("VALID" or null);
        CurrentSection = "floor";
        ServerStatusText = "Servidor: verificando…";
        ServerShortText = "○ servidor";
        RealtimeStatusText = "Tempo real: conectando…";
        RealtimeShortText = "○ tempo real";
        // Computes the real status from current service state, since the change events only fire
        // on later transitions.
        UpdateServerStatus();
        UpdateRealtimeStatus();
    }

    public UserContext Context { get; private set; }
    public bool IsDemo => Context.Server.Edition is "DEMO";
    public bool CanManage { get; }
    public bool CanServe { get; }
    public bool CanCash { get; }
    public bool CanDiagnose { get; }
    /// <summary>
    /// True only when all four permission flags are false; ShowHome then shows the elsewhere page.
    /// </summary>
    public bool IsElsewhere => !CanServe && !CanCash && !CanManage && !CanDiagnose;
    public FloorViewModel Floor { get; }

    public string UserText => Context.Me.DisplayName;
    public string UnitText => Context.Unit.Name;
    public string RailIdentityText
    {
        get
        {
            // Takes the first word of the display name, e.g. "Ana Maria" becomes "ANA". A name
            // that is empty or only spaces splits into nothing, so the full display name is used
            // instead.
            var firstName = Context.Me.DisplayName.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? Context.Me.DisplayName;
            // Roles may be null. Only the first role is shown, as "ANA · " followed by its
            // uppercased label.
            var role = Context.Me.Roles?.FirstOrDefault();
            return role is null ? firstName.ToUpperInvariant() : $"{firstName.ToUpperInvariant()} · {Labels.Role(role).ToUpperInvariant()}";
        }
    }

    [ObservableProperty] private ViewModelBase? currentPage;

    [ObservableProperty]
    [NotifyPropertyChangedFor(
        nameof(IsFloorSection), nameof(IsSessionsSection), nameof(IsCashSection),
        nameof(IsDiagnosticsSection), nameof(IsLicenseSection), nameof(IsManagementSection), nameof(IsElsewhereSection))]
    private string currentSection = "floor";

    public bool IsFloorSection => CurrentSection == "floor";
    public bool IsSessionsSection => CurrentSection == "sessions";
    public bool IsCashSection => CurrentSection == "cash";
    public bool IsManagementSection => CurrentSection == "management";
    public bool IsDiagnosticsSection => CurrentSection == "diagnostics";
    public bool IsLicenseSection => CurrentSection == "license";
    public bool IsElsewhereSection => CurrentSection == "elsewhere";

    [ObservableProperty] private bool isServerConnected;
    [ObservableProperty] private bool isServerUnreachable;
    [ObservableProperty] private string serverStatusText = default!;
    [ObservableProperty] private string serverShortText = default!;
    [ObservableProperty] private bool isRealtimeActive;
    [ObservableProperty] private string realtimeStatusText = default!;
    [ObservableProperty] private string realtimeShortText = default!;
    [ObservableProperty] private string licenseStateText = default!;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCouvertActive), nameof(CouvertShortText), nameof(CouvertStatusText))]
    private CouvertSettingsResponse? couvert;

    /// <summary>
    /// Active only when couvert is enabled and there is an entry for today.
    /// </summary>
    public bool IsCouvertActive => Couvert is { Enabled: true, Today: not null };
    public string CouvertShortText => "• couvert ativo";
    public string CouvertStatusText =>
        Couvert?.Today is { } today
            ? $"Couvert artístico: {today.Name}, {today.StartsAt} às {today.EndsAt}, {Money.Format(today.AmountCents)} por pessoa"
            : "Sem couvert hoje";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasLicenseMessage))]
    private string? licenseMessage;

    [ObservableProperty] private bool isLicenseWarning;
    public bool HasLicenseMessage => !string.IsNullOrEmpty(LicenseMessage);

    /// <summary>
    /// Handlers are attached before the realtime client starts, so its first state change and
    /// connection are not missed. The license and couvert refreshes run without being awaited and
    /// swallow their own network and API errors.
    /// </summary>
    public void Start()
    {
        _services.Realtime.MessageReceived += OnRealtimeMessage;
        _services.Realtime.Connected += OnRealtimeConnected;
        _services.Realtime.StateChanged += OnRealtimeStateChanged;
        _services.Realtime.Unauthorized += OnUnauthorized;
        _services.Connectivity.Changed += OnConnectivityChanged;
        _services.Api.SessionExpired += OnUnauthorized;
        _services.Realtime.Start();
        ShowHome();
        _ = RefreshLicenseAsync();
        _ = RefreshCouvertAsync();
    }

    /// <summary>
    /// Unknown section names are ignored. Each Show method checks its own permission, so asking for
    /// a forbidden section leaves the current page unchanged.
    /// </summary>
    public void NavigateTo(string section)
    {
        switch (section)
        {
            case "floor": ShowFloor(); break;
            case "sessions": ShowSessions(); break;
            case "cash": ShowCash(); break;
            case "management": ShowManagement(); break;
            case "diagnostics": ShowDiagnostics(); break;
            case "license": ShowLicense(); break;
        }
    }

    /// <summary>
    /// Picks the first section the user may open, in this order: floor, cash, management,
    /// diagnostics. If none is allowed, it shows the elsewhere page with the API base address.
    /// </summary>
    private void ShowHome()
    {
        if (CanServe)
        {
            ShowFloor();
        }
        else if (CanCash)
        {
            ShowCash();
        }
        else if (CanManage)
        {
            ShowManagement();
        }
        else if (CanDiagnose)
        {
            ShowDiagnostics();
        }
        else
        {
            Show(new ElsewhereViewModel(Context, _services.Api.BaseAddress), "elsewhere");
        }
    }

    [RelayCommand]
    public void ShowFloor()
    {
        if (CanServe)
        {
            Show(Floor, "floor");
        }
    }

    public bool BarcodeScannerEnabled { get; private set; }

    /// <summary>
    /// Loads the stored settings and replaces only the scanner flag, so the other saved settings
    /// are kept.
    /// </summary>
    public void SetBarcodeScanner(bool enabled)
    {
        BarcodeScannerEnabled = enabled;
        _services.Settings.Save(_services.Settings.Load() with { BarcodeScanner = enabled });
    }

    /// <summary>
    /// A page that accepts scans handles them itself. Otherwise the scan switches to the session
    /// list and is passed on. Without service permission the switch does not happen, the type check
    /// fails and the scan is dropped.
    /// </summary>
    public async Task OnComandaScannedAsync(int number)
    {
        if (CurrentPage is IComandaScanTarget target)
        {
            await target.OnComandaScannedAsync(number);
            return;
        }

        ShowSessions();
        if (CurrentPage is SessionListViewModel sessions)
        {
            await sessions.OnComandaScannedAsync(number);
        }
    }

    [RelayCommand]
    public void ShowSessions()
    {
        if (CanServe)
        {
            Show(new SessionListViewModel(_services.Api, this, Context), "sessions");
        }
    }

    [RelayCommand]
    public void ShowCash()
    {
        if (CanCash)
        {
            Show(new CashViewModel(_services.Api, Context), "cash");
        }
    }

    [RelayCommand]
    public void ShowManagement()
    {
        if (!CanManage)
        {
            return;
        }

        Show(new ManagementViewModel(Context, CreateManagementPage), "management");
    }

    /// <summary>
    /// Builds a management page from the tab key. Any unmatched key falls through to the unit
    /// operation page, which receives ApplyOperation as its save callback.
    /// </summary>
    private ViewModelBase CreateManagementPage(string key) => key switch
    {
        "day" => new DayViewViewModel(_services.Api),
        "menu" => new MenuEditorViewModel(_services.Api, Context),
        "people" => new PeopleViewModel(_services.Api, Context),
        "stock" => new StockViewModel(_services.Api, Context),
        "floorplan" => new FloorPlanViewModel(_services.Api, Context),
        "fiscal" => new FiscalViewModel(_services.Api, Context, _services.Files),
        _ => new UnitOperationViewModel(_services.Api, Context, ApplyOperation),
    };

    /// <summary>
    /// Context is a record, so a copy is made with the four operation fields replaced and then
    /// handed to Floor. The permission flags were computed in the constructor and are not
    /// recomputed here.
    /// </summary>
    private void ApplyOperation(OperationSettingsResponse settings)
    {
        Context = Context with
        {
            Unit = Context.Unit with
            {
                ProductionSlaMinutes = settings.ProductionSlaMinutes,
                ShowTableValues = settings.ShowTableValues,
                KitchenNotice = settings.KitchenNotice,
                ServiceFeeRate = settings.ServiceFeeRate,
            },
        };
        Floor.UpdateContext(Context);
    }

    [RelayCommand]
    private void ShowDiagnostics()
    {
        if (CanDiagnose)
        {
            // Passes the current scanner flag and the setter, so toggling the scanner in
            // diagnostics updates both this shell and the stored settings.
            Show(new DiagnosticsViewModel(_services, Context, BarcodeScannerEnabled, SetBarcodeScanner), "diagnostics");
        }
    }

    [RelayCommand]
    private void ShowLicense()
    {
        // Gated by the diagnostics permission. ApplyLicense is passed in so license changes made
        // on that page update the shell's license banner.
        if (CanDiagnose)
        {
            Show(new LicenseViewModel(_services, Context, ApplyLicense), "license");
        }
    }

    public void OpenSession(Guid sessionId)
    {
        if (CanServe)
        {
            // Session and bill pages keep the "sessions" section selected.
            Show(new SessionViewModel(_services.Api, Context, this, sessionId), "sessions");
        }
    }

    public void OpenBill(Guid sessionId)
    {
        if (CanServe)
        {
            Show(new BillViewModel(_services.Api, Context, this, sessionId), "sessions");
        }
    }

    [RelayCommand]
    public async Task LogoutAsync()
    {
        // Detaching first removes the session-expired handler, so an unauthorized response caused
        // by the logout call cannot fire a second logged-out callback. Network and API errors are
        // ignored so the local logout always completes; any other exception propagates and skips
        // the callback.
        Detach();
        try
        {
            await _services.Api.LogoutAsync();
        }
        catch (Exception exception) when (exception is ApiException or ServerUnreachableException)
        {
        }

        _onLoggedOut(null);
    }

    /// <summary>
    /// The section is set before the page. Loading is started without being awaited, and pages that
    /// do not implement IPageViewModel are shown as they are.
    /// </summary>
    private void Show(ViewModelBase page, string section)
    {
        CurrentSection = section;
        CurrentPage = page;
        if (page is IPageViewModel initializable)
        {
            _ = initializable.LoadAsync();
        }
    }

    // Eventos de rede chegam por callbacks de thread de segundo plano: nada do
    // que se segue escreve propriedade observável sem passar pelo dispatcher.
    private void OnRealtimeMessage(object? sender, RealtimeMessage message) => _services.Ui.Post(() =>
    {
        if (_ended)
        {
            return;
        }

        // Qualquer mensagem de fato prova o caminho até o servidor.
        _services.Connectivity.ReportAlive();

        // Prefixes are compared ordinally; a "license." event refreshes the license and a
        // "couvert." event refreshes the couvert.
        if (message.EventType.StartsWith("license.", StringComparison.Ordinal)) { _ = RefreshLicenseAsync(); }
        if (message.EventType.StartsWith("couvert.", StringComparison.Ordinal)) { _ = RefreshCouvertAsync(); }

        (CurrentPage as IRealtimeAware)?.OnRealtimeMessage(message);
    });

    /// <summary>
    /// Acts only on reconnects, because on the first connection the page loads its own data when
    /// shown. After a reconnect the current page resyncs and the license is refetched; the couvert
    /// is not.
    /// </summary>
    private void OnRealtimeConnected(object? sender, RealtimeConnectedEventArgs e) => _services.Ui.Post(() =>
    {
        if (_ended || !e.IsReconnect)
        {
            return;
        }
        if (CurrentPage is IRealtimeAware aware)
        {
            _ = aware.ResyncAsync();
        }
        _ = RefreshLicenseAsync();
    });

    private void OnRealtimeStateChanged(object? sender, RealtimeState state) => _services.Ui.Post(UpdateRealtimeStatus);

    private void OnConnectivityChanged(object? sender, EventArgs e) => _services.Ui.Post(UpdateServerStatus);

    /// <summary>
    /// Shared by the realtime client and the API. When both fire, the first queued callback
    /// detaches and sets the flag, and the second returns early, so the logged-out callback runs
    /// once.
    /// </summary>
    private void OnUnauthorized(object? sender, EventArgs e) => _services.Ui.Post(() =>
    {
        if (_ended)
        {
            return;
        }

        Detach();
        // The stored session is cleared before returning to login, and the callback carries the
        // message shown to the user.
        _services.Api.ClearSession();
        _onLoggedOut("Sua sessão expirou ou foi encerrada no servidor. Entre novamente.");
    });

    /// <summary>
    /// Latency is cut to whole milliseconds, e.g. 12.7 ms shows as "12 ms". Any state other than
    /// reachable or unreachable reads as still checking.
    /// </summary>
    private void UpdateServerStatus()
    {
        var state = _services.Connectivity.State;
        IsServerConnected = state == ServerReachability.Reachable;
        IsServerUnreachable = state == ServerReachability.Unreachable;
        ServerStatusText = state switch
        {
            ServerReachability.Reachable => _services.Connectivity.LastLatency is { } latency
                ? $"Servidor: conectado ({(int)latency.TotalMilliseconds} ms)"
                : "Servidor: conectado",
            ServerReachability.Unreachable => "Sem conexão com o servidor do restaurante — verifique a rede local",
            _ => "Servidor: verificando…",
        };
        ServerShortText = state switch
        {
            ServerReachability.Reachable => "● servidor",
            ServerReachability.Unreachable => "▲ sem servidor",
            _ => "○ servidor",
        };
    }

    /// <summary>
    /// Any realtime state other than connected, connecting or reconnecting is shown as off.
    /// </summary>
    private void UpdateRealtimeStatus()
    {
        var state = _services.Realtime.State;
        IsRealtimeActive = state == RealtimeState.Connected;
        RealtimeStatusText = state switch
        {
            RealtimeState.Connected => "Tempo real: ativo",
            RealtimeState.Connecting => "Tempo real: conectando…",
            RealtimeState.Reconnecting => "Tempo real: reconectando…",
            _ => "Tempo real: desligado",
        };
        RealtimeShortText = state switch
        {
            RealtimeState.Connected => "● tempo real",
            RealtimeState.Reconnecting => "○ reconectando",
            RealtimeState.Connecting => "○ tempo real",
            _ => "▲ sem tempo real",
        };
    }

    private async Task RefreshCouvertAsync()
    {
        try
        {
            Couvert = await _services.Api.GetCouvertSettingsAsync();
        }
        catch (Exception exception) when (exception is ApiException or ServerUnreachableException)
        {
            // On failure the couvert is cleared, which hides the indicator and passes null to
            // Floor through OnCouvertChanged.
            Couvert = null;
        }
    }

    /// <summary>
    /// On failure the previous license state stays on screen, unlike the couvert refresh, which
    /// clears it.
    /// </summary>
    private async Task RefreshLicenseAsync()
    {
        try
        {
            var license = await _services.Api.GetLicenseAsync();
            ApplyLicense(license);
        }
        catch (Exception exception) when (exception is ApiException or ServerUnreachableException)
        {
        }
    }

    private void ApplyLicense(LicenseStatusResponse license)
    {
        LicenseStateText = Labels.LicenseState(license.State);
        IsLicenseWarning = license.State is not "VALID";
        // The server message is shown only for states other than "VALID".
        LicenseMessage = license.State is "VALID" ? null : license.Message;
    }

    private void Detach()
    {
        _ended = true;
        _services.Realtime.MessageReceived -= OnRealtimeMessage;
        _services.Realtime.Connected -= OnRealtimeConnected;
        _services.Realtime.StateChanged -= OnRealtimeStateChanged;
        _services.Realtime.Unauthorized -= OnUnauthorized;
        _services.Connectivity.Changed -= OnConnectivityChanged;
        _services.Api.SessionExpired -= OnUnauthorized;
        // Stopping is started without being awaited; the handlers are already removed, so late
        // events are not handled.
        _services.Realtime.StopAsync();
    }

    /// <summary>
    /// Runs whenever Couvert changes, keeping the floor page's couvert in step with the shell.
    /// </summary>
    partial void OnCouvertChanged(CouvertSettingsResponse? value)
    {
        Floor.UpdateCouvert(value);
    }
}
