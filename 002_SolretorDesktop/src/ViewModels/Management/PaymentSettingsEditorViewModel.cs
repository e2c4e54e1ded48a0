using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Solretor.Contracts;
using Solretor.Desktop.Services;

namespace Solretor.Desktop.ViewModels.Management;

/// <summary>
/// A chave Pix e, por baixo da tela, o estado das integrações desta unidade:
/// o caixa precisa enxergar na hora se o Pix vai aparecer como QR pronto ou ser
/// registrado à mão, e se as maquininhas de cartão estão prontas ou barradas.
/// </summary>
public sealed partial class PaymentSettingsEditorViewModel : ViewModelBase
{
    private readonly ApiClient _api;

    public PaymentSettingsEditorViewModel(ApiClient api)
    {
        _api = api;
        PixKey = string.Empty;
        MerchantName = string.Empty;
        MerchantCity = string.Empty;
    }

    [ObservableProperty]
    public partial string PixKey { get; set; }

    [ObservableProperty]
    public partial string MerchantName { get; set; }

    [ObservableProperty]
    public partial string MerchantCity { get; set; }

    // O estado da integração: o servidor diz o que exatamente bloqueia o banco e a maquininha.
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PixStatusText), nameof(TerminalStatusText), nameof(TerminalReady), nameof(BankStatusText))]
    public partial PaymentSettingsResponse? Settings { get; set; }

    public string PixStatusText => Settings switch
    {
        null => string.Empty,
        { PixReady: true } => "O caixa pode mostrar o QR Pix com o valor da conta.",
        _ => "Sem chave cadastrada: o Pix é registrado à mão depois de conferido no banco.",
    };

    public string BankStatusText => Settings switch
    {
        null => string.Empty,
        { PixBankReady: true } d => d.PixBankName +
             ": o banco confirma o Pix sozinho. A chave acima precisa ser da conta nesse banco.",
        { PixBankName: not null, PixBankBlockers: not null } d => d.PixBankName + ": " + string.Join(" ", d.PixBankBlockers),
        _ => "Nenhum banco integrado: o caixa confirma o Pix no aplicativo do banco.",
    };

    public bool TerminalReady => Settings?.TerminalReady == true;

    public string TerminalStatusText => Settings switch
    {
        null => string.Empty,
        { TerminalReady: true } d => d.TerminalName + ": pronta. O caixa pode cobrar nela pela conta.",
        { TerminalName: not null } d => d.TerminalName + ": " + string.Join(" ", d.TerminalBlockers),
        _ => "Nenhuma maquininha integrada neste servidor. O cartão é registrado à mão com o que a maquininha imprimiu.",
    };

    public Task LoadAsync() => RunAsync(async () =>
    {
        PaymentSettingsResponse settings = await _api.GetPaymentSettingsAsync();
        Apply(settings);
    });

    [RelayCommand]
    private async Task SaveAsync()
    {
        // Campo vazio vai como null (desliga a chave no servidor).
        var request = new PaymentSettingsRequest(Blank(PixKey), Blank(MerchantName), Blank(MerchantCity));
        PaymentSettingsResponse? saved = null;
        if (await RunAsync(async () => saved = await _api.UpdatePaymentSettingsAsync(request), reportSuccess: true)
            && saved is not null)
        {
            // Apply writes the server values back into the fields, so trimmed or cleared input
            // shows what was really stored.
            Apply(saved);
            // The message follows PixReady as the server reports it, not what was typed, so a
            // rejected key reads as "off".
            InfoMessage = saved.PixReady
                ? "Chave Pix salva. Confira o nome e a cidade: é o que o banco do cliente vai mostrar."
                : "Pix por QR desligado nesta unidade.";
        }
    }

    private void Apply(PaymentSettingsResponse settings)
    {
        Settings = settings;
        // Null fields from the server become empty strings, so Blank turns them back to null on
        // the next save.
        PixKey = settings.PixKey ?? string.Empty;
        MerchantName = settings.PixMerchantName ?? string.Empty;
        MerchantCity = settings.PixMerchantCity ?? string.Empty;
    }

    /// <summary>
    /// Whitespace-only text counts as empty: "  " is sent as null and " Rio " as "Rio".
    /// </summary>
    private static string? Blank(string value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
