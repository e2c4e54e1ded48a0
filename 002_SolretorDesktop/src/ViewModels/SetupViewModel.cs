/*
 * Collects the first-run data (setup code, restaurant, unit and owner credentials), checks it as
 * the user types, and sends it as one initial-setup request through the API service. After a
 * successful reply the passwords are cleared. If the reply carries no recovery key, the owner
 * login goes straight to the completion callback. Otherwise the form is hidden and the key is
 * shown, with copy and save options, until the user marks it as kept and runs Continue. That later
 * Continue call reuses the owner login stored from the reply.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Solretor.Contracts;
using Solretor.Desktop.Services;

namespace Solretor.Desktop.ViewModels;

/// <summary>
/// Setup inicial: código + restaurante + unidade + dono de uma vez.
/// </summary>
public sealed partial class SetupViewModel : ViewModelBase
{
    private readonly AppServices _services;
    private readonly ServerInfoResponse _server;
    private readonly Action<string> _onDone;
    private readonly Action _onChangeServer;

    public SetupViewModel(
        AppServices services, ServerInfoResponse server,
        Action<string> onDone, Action onChangeServer)
    {
        _services = services;
        _server = server;
        _onDone = onDone;
        _onChangeServer = onChangeServer;
    }

    public string ServerAddressText =>
        _services.Api.BaseAddress is { } address
            ? ServerAddress.Display(address)
            : "—";

    public string TerminalName => _services.Client.MachineName;

    /// <summary>
    /// Falls back to Product when InstallationName is null; the null-forgiving operator assumes
    /// Product is then set.
    /// </summary>
    public string InstallationName => _server.InstallationName ?? _server.Product!;

    /// <summary>
    /// Every form field re-evaluates SetupCommand's CanExecute on each change, so the button
    /// enables as soon as CanSetup holds.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SetupCommand))]
    public partial string SetupCode { get; set; } = string.Empty;

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SetupCommand))]
    public partial string RestaurantName { get; set; } = string.Empty;

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SetupCommand))]
    public partial string UnitName { get; set; } = "Matriz";

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SetupCommand))]
    public partial string OwnerName { get; set; } = string.Empty;

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SetupCommand))]
    public partial string OwnerLogin { get; set; } = string.Empty;

    /// <summary>
    /// Both password fields also raise PasswordMismatch, so the live warning follows edits to
    /// either one.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SetupCommand)),
     NotifyPropertyChangedFor(nameof(PasswordMismatch))]
    public partial string OwnerPassword { get; set; } = string.Empty;

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SetupCommand)),
     NotifyPropertyChangedFor(nameof(PasswordMismatch))]
    public partial string ConfirmPassword { get; set; } = string.Empty;

    // Conferência em tempo real.
    public string PasswordMismatch =>
        ConfirmPassword.Length > 0 && ConfirmPassword != OwnerPassword
            ? "As senhas não conferem."
            : string.Empty;

    /// <summary>
    /// Whitespace-only text fails every required field. The password is not trimmed and needs at
    /// least 8 characters plus an exact match: "abcdefg" (7 characters) keeps the command disabled
    /// even when confirmed.
    /// </summary>
    private bool CanSetup() =>
        !string.IsNullOrWhiteSpace(SetupCode) && !string.IsNullOrWhiteSpace(RestaurantName)
        && !string.IsNullOrWhiteSpace(UnitName) && !string.IsNullOrWhiteSpace(OwnerName)
        && !string.IsNullOrWhiteSpace(OwnerLogin)
        && OwnerPassword.Length >= 8 && ConfirmPassword == OwnerPassword;

    [RelayCommand(CanExecute = nameof(CanSetup))]
    private async Task SetupAsync()
    {
        InitialSetupResponse? done = null;
        // Text fields are trimmed and the login is also lowercased, so " Ana.Silva " is sent as
        // "ana.silva"; the password goes exactly as typed.
        var request = new InitialSetupRequest(
            SetupCode.Trim(), RestaurantName.Trim(), UnitName.Trim(),
            OwnerName.Trim(), OwnerLogin.Trim().ToLowerInvariant(), OwnerPassword);
        var ok = await RunAsync(async () =>
        {
            done = await _services.Api.InitialSetupAsync(request);
        }, clearErrorFirst: true);
        // Nothing changes when RunAsync reports failure or no reply was captured, so the typed
        // passwords stay for a retry.
        if (!ok || done is null)
        {
            return;
        }
        // Emptying the passwords also makes CanSetup false, which disables SetupCommand after
        // success.
        OwnerPassword = string.Empty;
        ConfirmPassword = string.Empty;
        // Continue passes the login returned by the server, not the locally normalized one.
        _ownerLogin = done.OwnerLogin;
        // Recuperação de dono: a chave aparece aqui — a tela obriga confirmação
        // ("guardei") antes de avançar.
        if (done.RecoveryKey is { } key)
        {
            RecoveryKey = key;
        }
        else
        {
            _onDone(done.OwnerLogin);
        }
    }

    private string _ownerLogin = string.Empty;

    /// <summary>
    /// Setting the key switches HasRecoveryKey and ShowForm in one step, swapping the form for the
    /// key view.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasRecoveryKey), nameof(ShowForm))]
    public partial string? RecoveryKey { get; set; }

    public bool HasRecoveryKey => RecoveryKey is not null;
    // O formulário fica escondido enquanto a chave de recuperação é mostrada.
    public bool ShowForm => RecoveryKey is null;

    /// <summary>
    /// Bound to the "kept it" confirmation; each change re-evaluates whether Continue can run.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(ContinueCommand))]
    public partial bool RecoveryKeyKept { get; set; }

    [RelayCommand]
    private async Task CopyRecoveryKeyAsync()
    {
        await _services.Clipboard.SetTextAsync(RecoveryKey);
        InfoMessage = "Chave copiada. Guarde-a fora deste computador e apague-a da área de transferência.";
    }

    [RelayCommand]
    private Task SaveRecoveryKeyAsync() => RunAsync(async () =>
    {
        // Salvar o .txt em disco sozinho resolve o mais provável: backup cifrado
        // + essa chave juntos = recuperação completa, inclusive de outro computador.
        var path = await _services.Files.SaveTextFileAsync(
            "Salvar chave de recuperação",
            "solretor-chave-de-recuperacao.txt",
            new FileTypeFilter("Texto", ["*.txt"]),
            "Chave de recuperação do Solretor (" + RestaurantName.Trim() + ")\n\n"
            + RecoveryKey + "\n\n"
            + "Abre os backups cifrados deste restaurante em outro computador. Guarde longe do servidor.\n");
        // A null path sets no message.
        if (path is not null)
        {
            InfoMessage = "Chave salva em " + path + ". Leve o arquivo para fora deste computador (pendrive, cofre de senhas, papel).";
        }
    }, clearErrorFirst: true);

    /// <summary>
    /// Runs only while RecoveryKeyKept is true.
    /// </summary>
    [RelayCommand(CanExecute = nameof(RecoveryKeyKept))]
    private void Continue() => _onDone(_ownerLogin);

    [RelayCommand]
    private void ChangeServer() => _onChangeServer();
}
