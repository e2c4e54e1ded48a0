/*
 * Shows the server's current license as labelled rows plus a warning list, and offers refresh,
 * license JSON import, online activation by code, immediate renewal, and saving an activation
 * request file. Every command body runs inside the base class's RunAsync. Each command that
 * receives a LicenseStatusResponse passes it to Apply, which sets License, rebuilds Details and
 * Warnings, and raises HasWarnings. Import, online activation and renewal also hand the new status
 * to the constructor's onChanged callback so the owner can react; refresh and page load do not.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Solretor.Contracts;
using Solretor.Desktop.Services;

namespace Solretor.Desktop.ViewModels;

/// <summary>Detalhes da licença atual e importação de um novo arquivo.</summary>
public sealed partial class LicenseViewModel : ViewModelBase, IPageViewModel
{
    private readonly AppServices _services;
    /// <summary>
    /// Called after import, online activation and renewal with the new status, never by refresh.
    /// </summary>
    private readonly Action<LicenseStatusResponse> _onChanged;
    /// <summary>
    /// Shared by both the open and the save dialogs, so both are restricted to *.json.
    /// </summary>
    private static readonly FileTypeFilter JsonFiles = new("Arquivo de licença (JSON)", ["*.json"]);

    public LicenseViewModel(AppServices services, UserContext context, Action<LicenseStatusResponse> onChanged)
    {
        _services = services;
        _onChanged = onChanged;
        // Evaluated once at construction; a later change in the user's permissions is not
        // reflected.
        CanManage = context.Can("license.manage");
    }

    public string Title => "Licença";
    public bool CanManage { get; }

    public ObservableCollection<FieldItem> Details { get; } = [];
    public ObservableCollection<string> Warnings { get; } = [];

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StateText), nameof(Message), nameof(IsValid), nameof(HasWarnings), nameof(IsActivatedOnline))]
    public partial LicenseStatusResponse? License { get; set; }

    /// <summary>Código usado para ativar este servidor pela internet.</summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ActivateOnlineCommand))]
    public partial string ActivationCode { get; set; } = string.Empty;

    public bool IsActivatedOnline => License?.OnlineRenewal ?? false;
    public string StateText => Labels.LicenseState(License?.State);
    public string Message => License?.Message ?? string.Empty;
    /// <summary>
    /// Exact comparison with "VALID"; a null License gives false.
    /// </summary>
    public bool IsValid => License?.State == "VALID";
    public bool HasWarnings => Warnings.Count > 0;

    /// <summary>
    /// Page load reuses the refresh body, so it does not trigger onChanged.
    /// </summary>
    public Task LoadAsync() => RefreshAsync();

    [RelayCommand]
    private Task RefreshAsync() => RunAsync(async () =>
    {
        var license = await _services.Api.GetLicenseAsync();
        Apply(license);
    }, false);

    [RelayCommand]
    private Task ImportAsync() => RunAsync(async () =>
    {
        var content = await _services.Files.OpenTextFileAsync("Importar arquivo de licença", JsonFiles);
        // A null result means the dialog was cancelled; nothing is sent and the current status
        // stays.
        if (content is null) return; // usuário cancelou
        var license = await _services.Api.ImportLicenseAsync(content);
        Apply(license);
        _onChanged(license);
        InfoMessage = $"Licença importada. Situação: {Labels.LicenseState(license.State)}.";
    }, true);

    /// <summary>
    /// Surrounding whitespace is ignored: "  ABCD-1234-EF  " trims to 12 characters and passes,
    /// while 11 characters keeps the command disabled.
    /// </summary>
    private bool CanActivateOnline() => ActivationCode.Trim().Length >= 12;

    [RelayCommand(CanExecute = nameof(CanActivateOnline))]
    private Task ActivateOnlineAsync() => RunAsync(async () =>
    {
        // Sends the trimmed code, the same value that the length check in CanActivateOnline
        // approved.
        var license = await _services.Api.ActivateLicenseOnlineAsync(ActivationCode.Trim());
        Apply(license);
        _onChanged(license);
        // Runs only after the API call and Apply succeed; clearing the code also disables the
        // command again.
        ActivationCode = string.Empty;
        InfoMessage = $"Servidor ativado pela internet. Situação: {Labels.LicenseState(license.State)}. As próximas licenças chegam sozinhas a cada mensalidade paga.";
    }, true);

    [RelayCommand]
    private Task RenewNowAsync() => RunAsync(async () =>
    {
        var license = await _services.Api.RenewLicenseAsync();
        Apply(license);
        _onChanged(license);
        InfoMessage = $"Licença conferida no portal. Válida até {Labels.DateTime(license.ExpiresAt)}.";
    }, true);

    [RelayCommand]
    private Task GenerateActivationRequestAsync() => RunAsync(async () =>
    {
        var (request, json) = await _services.Api.GetActivationRequestAsync();
        var path = await _services.Files.SaveTextFileAsync(
            "Salvar pedido de ativação",
            $"pedido-ativacao-{request.InstallationId:N}.json",
            JsonFiles,
            json);
        // A null path means the save dialog was cancelled, so no message is shown.
        if (path is not null)
        {
            InfoMessage = $"Pedido de ativação salvo em {path}. Envie este arquivo em portal-licencas.example, de um computador com internet, e importe aqui a licença recebida.";
        }
    }, true);

    /// <summary>
    /// Clears and refills Details each call so only the latest status is shown; the third FieldItem
    /// argument is passed true on the rows that report a problem condition.
    /// </summary>
    private void Apply(LicenseStatusResponse license)
    {
        License = license;
        Details.Clear();
        Details.Add(new FieldItem("Situação", Labels.LicenseState(license.State), license.State != "VALID"));
        Details.Add(new FieldItem("Pode iniciar novos atendimentos", Labels.YesNo(license.CanStartNewWork), !license.CanStartNewWork));
        Details.Add(new FieldItem("Organização", license.OrganizationName ?? "—"));
        Details.Add(new FieldItem("Plano", license.Plan ?? "—"));
        Details.Add(new FieldItem("Modo", Labels.Mode(license.Mode)));
        Details.Add(new FieldItem("Módulos extras", Labels.ExtraModules(license.State, license.Modules)));
        // Absent limits print "—": MaxUnits 3 with the other two null gives "3 unidade(s) · —
        // caixa(s) · — dispositivo(s)".
        Details.Add(new FieldItem("Limites", $"{license.MaxUnits?.ToString() ?? "—"} unidade(s) · {license.MaxDesktopTerminals?.ToString() ?? "—"} caixa(s) · {license.MaxBrowserDevices?.ToString() ?? "—"} dispositivo(s)"));
        Details.Add(new FieldItem("Emitida em", Labels.DateTime(license.IssuedAt)));
        Details.Add(new FieldItem("Vence em", Labels.DateTime(license.ExpiresAt)));
        Details.Add(new FieldItem("Carência até", Labels.DateTime(license.GraceEndsAt)));
        Details.Add(new FieldItem("Renovar a partir de", Labels.DateTime(license.RefreshAfter)));
        Details.Add(new FieldItem("Renovação automática", license.OnlineRenewal ? "Ativa (portal-licencas.example)" : "Não ativada"));
        // The last-renewal row appears only with online renewal on, while the error row below
        // depends solely on an error being present.
        if (license.OnlineRenewal)
        {
            Details.Add(new FieldItem("Última renovação", Labels.DateTime(license.LastRenewalAt)));
        }
        if (license.LastRenewalError is not null)
        {
            Details.Add(new FieldItem("Última tentativa de renovação", license.LastRenewalError, true));
        }
        Details.Add(new FieldItem("Instalação", license.InstallationId.ToString()));
        Details.Add(new FieldItem("Licença", license.LicenseId?.ToString() ?? "—"));
        Details.Add(new FieldItem("Relógio voltou no tempo", Labels.YesNo(license.ClockRollbackDetected), license.ClockRollbackDetected));
        Details.Add(new FieldItem("Hardware do servidor alterado", Labels.YesNo(license.HardwareChanged), license.HardwareChanged));

        Warnings.Clear();
        // A null warning list is treated as empty.
        foreach (var warning in license.Warnings ?? [])
        {
            Warnings.Add(warning);
        }
        // Needed because HasWarnings reads Warnings, which was refilled after the License
        // assignment had already raised its notifications.
        OnPropertyChanged(nameof(HasWarnings));
    }
}
