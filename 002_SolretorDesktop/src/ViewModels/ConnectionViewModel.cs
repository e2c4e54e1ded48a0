using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Solretor.Desktop.Services;
using Solretor.Contracts;

namespace Solretor.Desktop.ViewModels;

/// <summary>
/// Endereço do restaurante. Mostra a <strong>instalação</strong>, nunca o "ID do fornecedor": o
/// operador precisa confirmar que é o servidor certo, não abrir um projeto técnico. Guardar a
/// instalação vista aqui é o que permitirá detectar troca de máquina ou endereço errado depois.
/// </summary>
public sealed partial class ConnectionViewModel : ViewModelBase
{
    private readonly AppServices _services;
    private readonly Action<ServerInfoResponse> _onContinue;

    // URL do teste atual — reteste invalida
    private Uri? _testedUri;

    public ConnectionViewModel(AppServices services, string? initialUrl, Action<ServerInfoResponse> onContinue)
    {
        _services = services;
        _onContinue = onContinue;
        ServerUrl = initialUrl ?? string.Empty;
    }

    [ObservableProperty]
    public partial string ServerUrl { get; set; }

    /// <summary>Identidade confirmada pelo servidor no último teste bem-sucedido.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasInfo), nameof(ProductText), nameof(VersionText),
        nameof(ModeText), nameof(InstallationText), nameof(LicenseText), nameof(CanContinue))]
    [NotifyCanExecuteChangedFor(nameof(SaveAndContinueCommand))]
    public partial ServerInfoResponse? Info { get; set; }

    /// <summary>Mensagem FIXA de divergência de instalação (não é dado da rede, pode ser localizada).</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsMismatch), nameof(CanContinue))]
    [NotifyCanExecuteChangedFor(nameof(SaveAndContinueCommand), nameof(TrustServerCommand), nameof(UseSecureConnectionCommand))]
    public partial string? MismatchWarning { get; set; }

    /// <summary>Mensagem FIXA de desatualização do cliente.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasVersionWarning), nameof(CanContinue))]
    [NotifyCanExecuteChangedFor(nameof(SaveAndContinueCommand))]
    public partial string? VersionWarning { get; set; }

    /// <summary>Endereço seguro oferecido pelo servidor — só aparece quando a conexão atual é simples.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasSecureOffer), nameof(SecureCodeText))]
    [NotifyCanExecuteChangedFor(nameof(UseSecureConnectionCommand))]
    public partial TlsInfoResponse? SecureOffer { get; set; }

    public bool HasSecureOffer => SecureOffer is not null;

    public string SecureCodeText => SecureOffer?.ShortCode ?? string.Empty;

    public bool HasInfo => Info is not null;

    public bool IsMismatch => MismatchWarning is not null;

    public bool HasVersionWarning => VersionWarning is not null;

    /// <summary>
    /// Both the mismatch and the outdated-version warnings block continuing. Trusting the server
    /// can clear the first, but not the second.
    /// </summary>
    public bool CanContinue => Info is not null && !IsMismatch && !HasVersionWarning;

    public string ProductText => Info?.Product ?? "—";

    public string VersionText => Info is null ? "—" : $"{Info.ServerVersion} (API {Info.ApiVersion})";

    public string ModeText => Labels.Mode(Info?.Mode);

    public string InstallationText => Info is null ? "—" : $"{Info.InstallationName ?? "(sem nome)"} — {Info.InstallationId}";

    public string LicenseText => Labels.LicenseState(Info?.LicenseState);

    /// <summary>Arquivo local desta instalação — diagnóstico.</summary>
    public string SettingsPath => _services.Settings.FilePath;

    public string ClientVersion => _services.Client.AppVersion;

    public string TerminalName => _services.Client.MachineName;

    [RelayCommand]
    private async Task TestConnectionAsync()
    {
        // Every earlier result is cleared before validating the address. An invalid entry
        // therefore leaves nothing confirmed that could be continued.
        Info = null;
        SecureOffer = null;
        MismatchWarning = null;
        VersionWarning = null;
        _testedUri = null;

        if (!ServerAddress.TryNormalize(ServerUrl, out var uri))
        {
            ErrorMessage = "Endereço inválido. Exemplo: http://192.168.0.10:8090";
            return;
        }

        var ok = await RunAsync(async () =>
        {
            var info = await _services.Api.GetServerInfoAsync(uri!);
            // _testedUri is set only after the server answers. A failed test leaves it null, so
            // Proceed and the secure switch do nothing.
            _testedUri = uri;
            Info = info;
            Evaluate(info);

            // Conexão simples: o próprio servidor pode oferecer uma conexão segura. Confere se há uma — nunca trocado em silêncio.
            SecureOffer = uri!.Scheme == Uri.UriSchemeHttp ? await SecureOfferAsync(uri) : null;

            if (!IsMismatch && !HasVersionWarning)
            {
                InfoMessage = "Conexão com o servidor do restaurante confirmada.";
            }
        });

        if (!ok)
        {
            AppLog.Warn("Teste de conexão com " + ServerAddress.Display(uri!) + " falhou: " + ErrorMessage);
        }
        else if (IsMismatch)
        {
            AppLog.Warn($"Servidor em {ServerAddress.Display(uri!)} tem instalação diferente da confiada: {Info?.InstallationId}");
        }
    }

    private async Task<TlsInfoResponse?> SecureOfferAsync(Uri uri)
    {
        try
        {
            var tls = await _services.Api.GetTlsInfoAsync(uri);
            // An offer counts only when it is enabled and has both a port and a fingerprint. A
            // partial answer means no offer is shown.
            return tls is { Enabled: true, HttpsPort: not null, Fingerprint: not null } ? tls : null;
        }
        catch (Exception ex) when (ex is ApiException or ServerUnreachableException)
        {
            // Não é possível chegar aqui por esta porta: segue confiando na informação simples.
            return null;
        }
    }

    /// <summary>
    /// The secure switch needs a plain test with no mismatch, so it can never be used to trust a
    /// server this terminal does not recognise.
    /// </summary>
    private bool CanUseSecureConnection() => HasSecureOffer && Info is not null && !IsMismatch;

    /// <summary>Confirma o certificado ANTES de pedir a senha e só troca o endereço depois que a conexão segura respondeu.</summary>
    [RelayCommand(CanExecute = nameof(CanUseSecureConnection))]
    private async Task UseSecureConnectionAsync()
    {
        if (SecureOffer is not { HttpsPort: { } port, Fingerprint: { } fingerprint } offer || Info is not { } plain || _testedUri is not { } plainUri)
        {
            return;
        }

        // This is kept only so the pin can be put back if the secure address fails or answers with
        // another installation. Nothing is written to the settings until both checks pass.
        var previous = _services.Trust.Authority; // autoridade anterior, para reverter caso o endereço seguro não confirme

        await RunAsync(async () =>
        {
            var der = await _services.Api.GetAuthorityCertificateAsync(plainUri);
            // The fingerprint is computed from the bytes actually downloaded and compared without
            // regard to case. The short code shown to the operator must be cut from that same fingerprint.
            var received = ServerTrust.Fingerprint(der);
            if (!string.Equals(received, fingerprint, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(offer.ShortCode, string.Join(' ', received[..32].Chunk(4).Select(c => new string(c))), StringComparison.OrdinalIgnoreCase))
            {
                ErrorMessage = "O certificado recebido não confere com o código mostrado. Não continue: chame o responsável.";
                return;
            }

            var authority = System.Security.Cryptography.X509Certificates.X509CertificateLoader.LoadCertificate(der);
            var secure = new Uri($"https://{plainUri.Host}:{port}/");
            // The new authority is pinned before the request to the secure address, so that this
            // call is checked against the certificate just received. The previous authority is
            // restored on every failure path below.
            _services.Trust.Pin(authority);
            ServerInfoResponse confirmed;
            try
            {
                confirmed = await _services.Api.GetServerInfoAsync(secure); // tem que chegar, com a instalação confiada
            }
            catch
            {
                // This restores the pin and then rethrows, so RunAsync still reports the failure.
                // Without it, the app would keep trusting an authority that never answered.
                _services.Trust.Pin(previous); // não salva nada até o endereço seguro confirmar
                throw;
            }

            // The secure address must report the same installation that the plain test showed. If
            // it doesn't, the old pin comes back and the address is not changed.
            if (confirmed.InstallationId != plain.InstallationId)
            {
                _services.Trust.Pin(previous);
                ErrorMessage = "O endereço seguro respondeu com outra instalação. Não continue: chame o responsável.";
                return;
            }

            // Confirmado: agora sim grava a autoridade nas configurações.
            _services.Settings.Save(_services.Settings.Load() with { PinnedAuthority = Convert.ToBase64String(der) });

            // _testedUri must be set before ServerUrl. Otherwise OnServerUrlChanged would see an
            // address that differs from the tested one and clear Info and the warnings.
            _testedUri = secure;
            ServerUrl = ServerAddress.Display(secure);
            Info = confirmed;
            SecureOffer = null;
            Evaluate(confirmed);
            InfoMessage = $"Conexão segura ativada (código {offer.ShortCode}). Este caixa só aceita este servidor daqui em diante.";
            AppLog.Info($"Autoridade do servidor fixada: {fingerprint}; endereço {ServerAddress.Display(secure)}");
        });
    }

    /// <summary>Conexão automática: servidor com a instalação já fixada entra sem o operador ter de confirmar. Divergência volta a exigir confirmação.</summary>
    public async Task AutoConnectAsync()
    {
        await TestConnectionAsync();
        // Connecting without the operator happens only when an installation is already pinned and
        // matches. On first run there is no pin, so the operator must confirm with
        // SaveAndContinue.
        if (CanContinue && _services.Settings.Load().PinnedInstallationId is { } pinned && pinned == Info!.InstallationId)
        {
            Proceed(persist: false);
        }
    }

    [RelayCommand(CanExecute = nameof(CanContinue))]
    private void SaveAndContinue() => Proceed(persist: true);

    [RelayCommand(CanExecute = nameof(IsMismatch))]
    private void TrustServer()
    {
        if (Info is null)
        {
            return;
        }

        // The pin is updated first, and then the mismatch is cleared. A version warning still
        // keeps CanContinue false, so the screen stays open.
        Persist(Info, repin: true);
        MismatchWarning = null;
        if (CanContinue)
        {
            Proceed(persist: false);
        }
    }

    private void Evaluate(ServerInfoResponse info)
    {
        var settings = _services.Settings.Load();

        if (settings.PinnedInstallationId is { } expected && expected != info.InstallationId)
        {
            MismatchWarning =
                $"Atenção: este servidor não é o que este terminal conhece. Esperado: " +
                $"\"{settings.PinnedInstallationName ?? "(sem nome)"}\" ({expected}); encontrado: " +
                $"\"{info.InstallationName ?? "(sem nome)"}\" ({info.InstallationId}). " +
                "Pode ser um endereço errado ou um servidor não autorizado na rede. " +
                "Não digite senhas até o responsável confirmar a troca.";
        }

        if (ClientInfo.IsOlderThan(_services.Client.AppVersion, info.MinDesktopVersion))
        {
            VersionWarning =
                $"Esta versão do caixa ({_services.Client.AppVersion}) é mais antiga que a mínima exigida pelo " +
                $"servidor ({info.MinDesktopVersion}). Atualize o aplicativo antes de continuar.";
        }
    }

    private void Proceed(bool persist)
    {
        if (Info is null || _testedUri is null)
        {
            return;
        }

        if (persist)
        {
            Persist(Info, repin: false);
        }

        // The API client switches to the tested address only here, after the checks have passed.
        _services.Api.SetServer(_testedUri);
        _onContinue(Info);
    }

    /// <summary>Grava o endereço e, se preciso, a instalação fixada. <paramref name="repin"/> = usuário confirmou troca.</summary>
    private void Persist(ServerInfoResponse info, bool repin)
    {
        var existing = _services.Settings.Load();
        // With no pin yet, the first save pins whatever installation was tested. An existing pin
        // changes only when repin is true.
        var rebind = repin || existing.PinnedInstallationId is null;

        _services.Settings.Save(existing with
        {
            ServerUrl = _testedUri is null ? existing.ServerUrl : ServerAddress.Display(_testedUri),
            PinnedInstallationId = rebind ? info.InstallationId : existing.PinnedInstallationId,
            PinnedInstallationName = rebind ? info.InstallationName : existing.PinnedInstallationName,
        });
    }

    partial void OnServerUrlChanged(string value)
    {
        // Editou o endereço depois do teste: qualquer confirmação anterior deixa de valer
        if (_testedUri is not null && (!ServerAddress.TryNormalize(value, out var normalized) || normalized != _testedUri))
        {
            _testedUri = null;
            Info = null;
            MismatchWarning = null;
            VersionWarning = null;
            SecureOffer = null;
        }
    }
}
