/*
 * Drives the manager's payment-method editor by loading categories from the API into sorted row
 * view models and using one form for both creating and editing. Selecting a row copies its
 * category into Editing and the form fields, and New resets them to defaults. Saving builds a
 * request from the form and creates when Editing is null or updates otherwise. It then reloads the
 * list and reselects the saved row by Id, while changes to Editing refresh the derived titles and
 * flags.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Solretor.Contracts;
using Solretor.Desktop.Services;

namespace Solretor.Desktop.ViewModels.Management;

/// <summary>
/// "Cartões e outras formas": basta a operação (débito, crédito, Pix, vale), o nome que
/// aparece no caixa e, quando a integração precisa, o CNPJ da instituição.
/// </summary>
public sealed partial class PaymentCategoriesEditorViewModel : ViewModelBase
{
    // O gerente escolhe o tipo nestas opções curtas.
    public static IReadOnlyList<PaymentKindOption> Kinds { get; } =
    [
        new("DEBIT", "Débito"),
        new("CREDIT", "Crédito"),
        new("PIX", "Pix"),
        new("VOUCHER", "Vale"),
    ];

    private readonly ApiClient _api;

    public ObservableCollection<PaymentCategoryRowViewModel> Items { get; } = [];

    public PaymentCategoriesEditorViewModel(ApiClient api)
    {
        _api = api;
        Name = string.Empty;
        AcquirerCnpj = string.Empty;
        // Kinds[0] is the DEBIT option, so a fresh form starts on debit.
        NewKind = Kinds[0];
        Active = true;
    }

    [ObservableProperty]
    public partial PaymentCategoryRowViewModel? SelectedItem { get; set; }

    /// <summary>
    /// Null means the form is creating a new category, and each change re-raises every property
    /// derived from it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(
        nameof(FormTitle), nameof(IsNew),
        nameof(EditingKindText), nameof(CanToggleActive), nameof(HasAcquirer))]
    public partial PaymentCategoryResponse? Editing { get; set; }

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    public partial string Name { get; set; }

    /// <summary>
    /// HasAcquirer falls back to NewKind only while Editing is null, so a kind change must refresh
    /// it too.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasAcquirer))]
    public partial PaymentKindOption NewKind { get; set; }

    [ObservableProperty]
    public partial string AcquirerCnpj { get; set; }

    // Dinheiro e cortesia não falam com instituição nenhuma: o campo do CNPJ não aparece.
    public bool HasAcquirer => (Editing?.Method ?? NewKind.Code) is not ("CASH" or "COURTESY");

    [ObservableProperty]
    public partial bool Active { get; set; }

    public bool IsNew => Editing is null;

    public string FormTitle => Editing is null ? "Nova forma de pagamento" : $"Editar {Editing.Name}";

    public string EditingKindText =>
        Editing is null ? string.Empty : "Tipo: " + Labels.PaymentMethod(Editing.Method);

    /// <summary>
    /// While creating, Editing?.Method is null, which is not "CASH", so toggling is allowed.
    /// </summary>
    public bool CanToggleActive => Editing?.Method != "CASH";

    public Task LoadAsync() => RunAsync(async () =>
    {
        IReadOnlyList<PaymentCategoryResponse> categories = await _api.GetPaymentCategoriesAsync();
        Reload(categories);
    });

    [RelayCommand]
    private void New()
    {
        SelectedItem = null;
        Editing = null;
        Name = string.Empty;
        AcquirerCnpj = string.Empty;
        NewKind = Kinds[0];
        Active = true;
    }

    /// <summary>
    /// A whitespace-only name such as "  " keeps Save disabled, and each Name change re-queries
    /// this through the SaveCommand notification.
    /// </summary>
    private bool CanSave() => !string.IsNullOrWhiteSpace(Name);

    [RelayCommand(CanExecute = nameof(CanSave))]
    private async Task SaveAsync()
    {
        // Snapshotting Editing keeps the create-or-update choice fixed even if the selection
        // changes during the awaits below.
        PaymentCategoryResponse? editing = Editing;
        // When editing, the method and display order stay those of the existing category, while a
        // new one sends the NewKind code and a null order. The CNPJ is sent only when HasAcquirer
        // is true and is otherwise null.
        var request = new PaymentCategoryRequest(
            Name.Trim(),
            editing?.Method ?? NewKind.Code,
            editing?.DisplayOrder,
            Active,
            HasAcquirer ? AcquirerCnpj.Trim() : null);

        PaymentCategoryResponse? saved = null;
        // The message and reload run only if the call succeeded and actually returned a category.
        if (await RunAsync(
                async () => saved = editing is null
                    ? await _api.CreatePaymentCategoryAsync(request)
                    : await _api.UpdatePaymentCategoryAsync(editing.Id, request),
                reportSuccess: true) && saved is not null)
        {
            InfoMessage = $"Forma de pagamento \"{saved.Name}\" salva. Os terminais a usam na próxima conta aberta.";
            await RunAsync(async () =>
            {
                IReadOnlyList<PaymentCategoryResponse> categories = await _api.GetPaymentCategoriesAsync();
                Reload(categories);
            });
            // Reload builds new row objects, so the saved row is found again by Id. Selecting it
            // re-fills the form from the server's copy, and if it is missing, a null selection
            // leaves the form unchanged.
            SelectedItem = Items.FirstOrDefault(c => c.Category.Id == saved.Id);
        }
    }

    private void Reload(IReadOnlyList<PaymentCategoryResponse> categories)
    {
        Items.Clear();
        // Rows sharing a display order fall back to alphabetical order by name.
        foreach (PaymentCategoryResponse category in categories.OrderBy(c => c.DisplayOrder).ThenBy(c => c.Name))
            Items.Add(new PaymentCategoryRowViewModel(category));
    }

    partial void OnSelectedItemChanged(PaymentCategoryRowViewModel? value)
    {
        // A null selection, as set by New, leaves the fields for New to reset.
        if (value is null) return;
        // NewKind is not touched here because HasAcquirer and the request read the method from
        // Editing.
        Editing = value.Category;
        Name = value.Category.Name;
        AcquirerCnpj = value.Category.AcquirerCnpj ?? string.Empty;
        Active = value.Category.Active;
    }
}

/// <summary>Uma das quatro operações que o gerente pode cadastrar (sem a cortesia).</summary>
public sealed record PaymentKindOption(string Code, string Label)
{
    public override string ToString() => Label;
}

public sealed class PaymentCategoryRowViewModel
{
    public PaymentCategoryRowViewModel(PaymentCategoryResponse category)
    {
        Category = category;
        Name = category.Name;
        // Null parts are dropped before joining. The method label shows only when it differs from
        // the name, and "desativada" shows only for inactive rows, so an active category named
        // like its method gets an empty text.
        DetailsText = string.Join(" · ", new[]
        {
            category.Name == Labels.PaymentMethod(category.Method) ? null : Labels.PaymentMethod(category.Method),
            category.Active ? null : "desativada",
        }.Where(part => part is not null));
        AccessibleName = $"{category.Name}, {Labels.PaymentMethod(category.Method)}" +
                         (category.System ? ", da unidade" : ", adicionada") +
                         (category.Active ? string.Empty : ", desativada");
    }

    public PaymentCategoryResponse Category { get; }

    public string Name { get; }

    public string DetailsText { get; }

    public string AccessibleName { get; }
}
