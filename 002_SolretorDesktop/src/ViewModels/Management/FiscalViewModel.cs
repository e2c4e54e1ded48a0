using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Solretor.Contracts;
using Solretor.Desktop.Services;

namespace Solretor.Desktop.ViewModels.Management;

/// <summary>
/// Identificação fiscal da unidade e uma lista simples das notas dela.
///
/// Esta tela cobre só o que hoje anda de ponta a ponta: grava o cadastro que a sefaz
/// exige e mostra as notas da unidade. Não envia o evento de cancelamento nem a carta de
/// correção nem a inutilização, e a tela não esconde isso. A lista mostra em qual ponto
/// uma nota está, junto com o que a SEFAZ respondeu.
/// </summary>
public sealed partial class FiscalViewModel : ViewModelBase, IPageViewModel
{
    private readonly ApiClient _api;
    private readonly UserContext _context;
    private readonly IFileDialogService _files;

    public FiscalViewModel(ApiClient api, UserContext context, IFileDialogService files)
    {
        _api = api;
        _context = context;
        _files = files;

        Blockers = new ObservableCollection<string>();
        Documents = new ObservableCollection<FiscalDocumentRowViewModel>();
        // The default issuer is offered from the start, so the selector shows it before the
        // server names the ones it offers (and when the unit has no profile yet).
        IssuerOptions = new ObservableCollection<FiscalChoice> { AllIssuers[0] };
    }

    public string Title => "Fiscal";

    public string UnitName => _context.Unit.Name;

    // Identificação do emissor

    [ObservableProperty]
    private string cnpj = string.Empty;

    [ObservableProperty]
    private string stateRegistration = string.Empty;

    [ObservableProperty]
    private string legalName = string.Empty;

    [ObservableProperty]
    private string street = string.Empty;

    [ObservableProperty]
    private string streetNumber = string.Empty;

    [ObservableProperty]
    private string district = string.Empty;

    [ObservableProperty]
    private string postalCode = string.Empty;

    [ObservableProperty]
    private string cityName = string.Empty;

    [ObservableProperty]
    private string cityCode = string.Empty;

    [ObservableProperty]
    private string stateCode = string.Empty;

    [ObservableProperty]
    private FiscalChoice regime = RegimeOptions[0];

    [ObservableProperty]
    private FiscalChoice environment = EnvironmentOptions[0];

    private static readonly FileTypeFilter CertificateFiles =
        new FileTypeFilter("Certificado A1", new[] { "*.pfx", "*.p12" });

    public static IReadOnlyList<FiscalChoice> RegimeOptions { get; } =
    [
        new FiscalChoice("1", "Simples Nacional"),
        new FiscalChoice("2", "Simples Nacional com excesso de sublimite"),
        new FiscalChoice("3", "Regime normal"),
    ];

    /// <summary>Todas as escolhas possíveis. A que aparece de fato vem do servidor.</summary>
    public static IReadOnlyList<FiscalChoice> AllIssuers { get; } =
    [
        new FiscalChoice("NONE", "Nenhum (só recibo não fiscal)"),
        new FiscalChoice("DIRECT", "Emissão direta na SEFAZ"),
        new FiscalChoice("FOCUS", "Focus NFe"),
    ];

    public static IReadOnlyList<FiscalChoice> EnvironmentOptions { get; } =
    [
        new FiscalChoice("HOMOLOGATION", "Homologação (teste)"),
        new FiscalChoice("PRODUCTION", "Produção"),
    ];

    [ObservableProperty]
    private decimal? series = 1;

    [ObservableProperty]
    private string cscId = string.Empty;

    [ObservableProperty]
    private string cscToken = string.Empty;

    [ObservableProperty]
    private bool enabled;

    /// <summary>Emissores que o servidor oferece para esta unidade, mais o que ela já usa.</summary>
    public ObservableCollection<FiscalChoice> IssuerOptions { get; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IssuerHint))]
    private FiscalChoice issuer = AllIssuers[0];

    /// <summary>
    /// Com NONE o PDV fecha a venda e não documenta nada, com FOCUS o documento espera
    /// por uma API externa, com DIRECT o próprio servidor assina. Usuário nenhum entende
    /// isso sozinho na hora de escolher.
    /// </summary>
    public string IssuerHint => Issuer?.Value switch
    {
        "DIRECT" => "Este servidor assina com o certificado A1 da empresa. Sem custo por nota.",
        "FOCUS" => "A Focus guarda o certificado e o CSC. Precisa de internet para emitir.",
        _ => "As vendas ficam registradas e os documentos, pendentes.",
    };

    [ObservableProperty]
    private bool isDirect;

    // ICP-Brasil

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasCertificate))]
    [NotifyPropertyChangedFor(nameof(CertificateText))]
    [NotifyPropertyChangedFor(nameof(CertificateWarning))]
    [NotifyPropertyChangedFor(nameof(HasCertificateWarning))]
    [NotifyCanExecuteChangedFor(nameof(RemoveCertificateCommand))]
    private FiscalCertificateResponse? certificate;

    /// <summary>
    /// Limite a partir do qual o painel avisa. A única forma de impedir que o certificado
    /// vença sem alguém ver é contar a tempo. Trinta dias dá folga para marcar a renovação.
    /// </summary>
    public const int CertificateWarningDays = 30;

    public bool HasCertificate => Certificate is not null;

    public string CertificateText =>
        Certificate is null
            ? "Nenhum certificado enviado."
            : $"CNPJ {Certificate.SubjectCnpj} · válido até {Certificate.NotAfter.UtcDateTime:dd/MM/yyyy}";

    public string? CertificateWarning
    {
        get
        {
            var certificate = Certificate;
            if (certificate is null)
            {
                return null;
            }

            var days = certificate.ExpiresInDays;
            return days < 0
                ? "O certificado venceu. Envie o renovado para voltar a emitir."
                : days < CertificateWarningDays
                    ? $"O certificado vence em {certificate.ExpiresInDays} dia(s). Renove antes para a emissão não parar."
                    : null;
        }
    }

    public bool HasCertificateWarning => CertificateWarning is not null;

    [ObservableProperty]
    private string certificatePassword = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CscHint))]
    private bool hasStoredCsc;

    public string CscHint => HasStoredCsc
        ? "Já cadastrado. Deixe em branco para manter o token atual."
        : "Emitido pela SEFAZ da sua UF, junto com o identificador.";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(NextNumberText))]
    private long nextNumber;

    public string NextNumberText => $"Próximo número: {NextNumber}";

    /// <summary>O que ainda impede emitir, na ordem em que o servidor informou.</summary>
    public ObservableCollection<string> Blockers { get; }

    public bool HasBlockers => Blockers.Count > 0;

    /// <summary>Vistas das notas da unidade.</summary>
    public ObservableCollection<FiscalDocumentRowViewModel> Documents { get; }

    public bool HasDocuments => Documents.Count > 0;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelectedDocument))]
    [NotifyCanExecuteChangedFor(nameof(IssueCommand))]
    private FiscalDocumentRowViewModel? selectedDocument;

    public bool HasSelectedDocument => SelectedDocument is not null;

    public async Task LoadAsync()
    {
        await RunAsync(async () =>
        {
            var profile = await _api.GetFiscalProfileAsync();
            Apply(profile);

            // Sem emissor direto o certificado não tem para onde ir, e consultar mesmo
            // assim devolveria "nenhum" como se algo tivesse ficado errado de verdade.
            Certificate = IsDirect ? await _api.GetFiscalCertificateAsync() : null;

            var documents = await _api.GetFiscalDocumentsAsync();
            FillDocuments(documents);
        }).ConfigureAwait(true);
    }

    [RelayCommand]
    private Task RefreshAsync() => LoadAsync();

    [RelayCommand]
    private async Task SaveAsync()
    {
        // The series must be a whole number from 1 to 999; a fraction such as 1.5 fails the
        // Truncate check, so the cast to int below never drops a fraction. Checked before anything
        // else so an invalid value never reaches the server.
        if (Series is not decimal seriesValue || seriesValue < 1 || seriesValue > 999 || seriesValue != decimal.Truncate(seriesValue))
        {
            ErrorMessage = "A série precisa ser um número inteiro entre 1 e 999.";
            return;
        }

        FiscalProfileResponse? saved = null;

        // Digits keeps only ASCII digits, so a masked value such as "12.345.678/0001-90" is sent
        // as "12345678000190". Other fields are only trimmed, and the state code is also
        // upper-cased.
        var cnpj = Digits(Cnpj);
        var stateRegistration = StateRegistration.Trim();
        var legalName = LegalName.Trim();
        var street = Street.Trim();
        var streetNumber = StreetNumber.Trim();
        var district = District.Trim();
        var cityCode = Digits(CityCode);
        var cityName = CityName.Trim();
        var stateCode = StateCode.Trim().ToUpperInvariant();
        var postalCode = Digits(PostalCode);
        // Regime values are always "1", "2" or "3" from RegimeOptions, so this parse cannot fail;
        // invariant culture keeps it independent of the machine locale.
        var taxRegime = int.Parse(Regime.Value, System.Globalization.CultureInfo.InvariantCulture);
        var environment = Environment.Value;
        var seriesNumber = (int)seriesValue;
        // A blank CSC id or token goes as null rather than an empty string. With a token already
        // stored, a blank token is what keeps the current one, as CscHint tells the user.
        var cscId = string.IsNullOrWhiteSpace(CscId) ? null : CscId.Trim();
        var cscToken = string.IsNullOrWhiteSpace(CscToken) ? null : CscToken.Trim();
        var enabled = Enabled;
        var issuer = Issuer.Value;

        // Fields this screen does not edit go as null, and the product defaults keep their
        // server-side values.
        var request = new FiscalProfileRequest(
            Cnpj: cnpj,
            StateRegistration: stateRegistration,
            CityRegistration: null,
            LegalName: legalName,
            TradeName: null,
            Street: street,
            StreetNumber: streetNumber,
            Complement: null,
            District: district,
            CityCode: cityCode,
            CityName: cityName,
            StateCode: stateCode,
            PostalCode: postalCode,
            TaxRegime: taxRegime,
            Environment: environment,
            Series: seriesNumber,
            CscId: cscId,
            CscToken: cscToken,
            Enabled: enabled,
            Issuer: issuer);

        // The request is built before the call, so edits made while it runs are not part of this
        // save.
        var success = await RunAsync(async () =>
        {
            saved = await _api.SaveFiscalProfileAsync(request);
        }, reportError: true);

        if (success && saved is not null)
        {
            Apply(saved);

            // Ao passar para emissão direta o certificado ainda não foi consultado, então
            // consultar aqui mantém a tela coerente.
            if (IsDirect && Certificate is null)
            {
                await RunAsync(async () => { Certificate = await _api.GetFiscalCertificateAsync(); })
                    .ConfigureAwait(true);
            }

            // The token is cleared only after a successful save, so a failed save leaves it in the
            // field for another try. Apply has already set HasStoredCsc from the server reply.
            CscToken = string.Empty;
            InfoMessage = saved.Blockers.Count == 0
                ? $"Identificação fiscal de {UnitName} salva. Série {saved.Series}, próximo número {saved.NextNumber}."
                : "Identificação fiscal salva, mas a unidade ainda não pode emitir. Veja o que falta acima.";
        }
    }

    [RelayCommand]
    private async Task UploadCertificateAsync()
    {
        var bytes = await _files.OpenBinaryFileAsync("Certificado A1 da empresa", CertificateFiles).ConfigureAwait(true);

        // Null means the user closed the dialog; nothing is sent and no message changes.
        if (bytes is null)
        {
            return;
        }

        FiscalCertificateResponse? saved = null;
        var request = new UploadFiscalCertificateRequest(Convert.ToBase64String(bytes), CertificatePassword);

        var success = await RunAsync(async () =>
        {
            saved = await _api.UploadFiscalCertificateAsync(request);
        }, reportError: true);

        if (success && saved is not null)
        {
            // A senha foi usada para abrir o arquivo uma vez no servidor e descartada. Não
            // resta nada dela aqui.
            CertificatePassword = string.Empty;
            Certificate = saved;

            // Consultar a identificação de novo faz as mensagens do que ainda falta virem
            // do servidor, uma fonte só.
            await RunAsync(async () => { Apply(await _api.GetFiscalProfileAsync()); }, reportError: true)
                .ConfigureAwait(true);

            InfoMessage = $"Certificado do CNPJ {saved.SubjectCnpj} guardado, válido até {saved.NotAfter.UtcDateTime:dd/MM/yyyy}.";
        }
    }

    /// <summary>
    /// CanExecute follows HasCertificate, and the Certificate property notifies this command
    /// whenever it changes.
    /// </summary>
    [RelayCommand(CanExecute = nameof(HasCertificate))]
    private async Task RemoveCertificateAsync()
    {
        var success = await RunAsync(() => _api.RemoveFiscalCertificateAsync(), reportError: true)
            .ConfigureAwait(true);

        if (!success)
        {
            return;
        }

        // Com o emissor ainda apontado para direto, apagar o certificado deve avisar que a
        // unidade parou de emitir. Consultar de novo deixa a mensagem nascer no servidor.
        Certificate = null;

        await RunAsync(async () => { Apply(await _api.GetFiscalProfileAsync()); }, reportError: true)
            .ConfigureAwait(true);

        InfoMessage = "Certificado removido deste servidor.";
    }

    /// <summary>
    /// Only a selected row whose CanRetry is true enables the command; SelectedDocument notifies
    /// IssueCommand on every change.
    /// </summary>
    private bool CanIssue()
    {
        var document = SelectedDocument;
        return document is not null && document.CanRetry;
    }

    [RelayCommand(CanExecute = nameof(CanIssue))]
    private async Task IssueAsync()
    {
        var row = SelectedDocument;
        // Checked again because the selection can change between the command being enabled and
        // running.
        if (row is null)
        {
            return;
        }

        FiscalDocumentResponse? document = null;

        var success = await RunAsync(async () =>
        {
            document = await _api.IssueFiscalDocumentAsync(row.Id);
        }, reportError: true);

        if (success && document is not null)
        {
            // Com autorização o motivo técnico some e o usuário vê só o que aconteceu.
            InfoMessage = document.Status == "AUTHORIZED"
                ? $"Documento {document.Series}/{document.Number} autorizado."
                : document.LastError ?? "O documento continua pendente.";

            // The list is reloaded even when the document stays pending, so the row shows the
            // status and reply the server now holds.
            await RunAsync(async () => { FillDocuments(await _api.GetFiscalDocumentsAsync()); }, clearMessages: false)
                .ConfigureAwait(true);
        }
    }

    /// <summary>
    /// Rebuilds Blockers from scratch every time. With a null profile only the stored-CSC flag and
    /// the blocker message change; the form fields keep whatever they held.
    /// </summary>
    private void Apply(FiscalProfileResponse? profile)
    {
        Blockers.Clear();

        if (profile is null)
        {
            HasStoredCsc = false;
            Blockers.Add("Esta unidade ainda não tem identificação fiscal.");
            OnPropertyChanged(nameof(HasBlockers));
            return;
        }

        Cnpj = profile.Cnpj;
        StateRegistration = profile.StateRegistration;
        LegalName = profile.LegalName;
        Street = profile.Street;
        StreetNumber = profile.StreetNumber;
        District = profile.District;
        PostalCode = profile.PostalCode;
        CityName = profile.CityName;
        CityCode = profile.CityCode;
        StateCode = profile.StateCode;
        // An unknown regime or environment from the server falls back to the first option instead
        // of leaving the selector empty.
        Regime = RegimeOptions.FirstOrDefault(o => o.Value == profile.TaxRegime.ToString()) ?? RegimeOptions[0];
        Environment = EnvironmentOptions.FirstOrDefault(o => o.Value == profile.Environment) ?? EnvironmentOptions[0];
        Series = profile.Series;
        CscId = profile.CscId ?? string.Empty;
        HasStoredCsc = profile.HasCscToken;
        Enabled = profile.Enabled;
        NextNumber = profile.NextNumber;

        // The offered issuers are the ones the server makes available plus the one the unit
        // already uses, even if it is no longer offered, so the current choice stays visible. The
        // order always follows AllIssuers.
        IssuerOptions.Clear();

        foreach (var option in AllIssuers.Where(o =>
            profile.AvailableIssuers.Contains(o.Value) || o.Value == profile.Issuer))
        {
            IssuerOptions.Add(option);
        }

        // Issuer is filled only after IssuerOptions, so the selected item is already in the list
        // the selector binds to. If nothing matches, NONE is used even when it is not among the
        // options.
        Issuer = IssuerOptions.FirstOrDefault(o => o.Value == profile.Issuer) ?? AllIssuers[0];
        // IsDirect follows the saved issuer from the server, not the selector, so picking DIRECT
        // without saving does not change it.
        IsDirect = profile.Issuer == "DIRECT";

        foreach (var blocker in profile.Blockers)
        {
            Blockers.Add(blocker);
        }

        // Blockers is a plain collection, so the derived HasBlockers has to be raised by hand
        // after each rebuild.
        OnPropertyChanged(nameof(HasBlockers));
    }

    private void FillDocuments(IReadOnlyList<FiscalDocumentResponse> documents)
    {
        // The id is read before the list is cleared, since clearing drops the old row objects.
        Guid? selected = SelectedDocument?.Id;

        Documents.Clear();

        foreach (var document in documents)
        {
            Documents.Add(new FiscalDocumentRowViewModel(document));
        }

        // Manter selecionada a nota que o usuário acabou de reenviar. Se ela sumiu da
        // lista, seleção nenhuma, em vez de acusar uma que já não está ali.
        SelectedDocument = Documents.FirstOrDefault(d => d.Id == selected);
        // Raised by hand for the same reason as HasBlockers; Documents does not notify this
        // property on its own.
        OnPropertyChanged(nameof(HasDocuments));
    }

    private static string Digits(string value) => new(value.Where(char.IsAsciiDigit).ToArray());
}
