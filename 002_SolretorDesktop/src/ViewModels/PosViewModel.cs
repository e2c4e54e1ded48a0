using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Solretor.Contracts;
using Solretor.Desktop.Services;

namespace Solretor.Desktop.ViewModels;

/// <summary>
/// Payment-method choice on the bill screen. Category-based options carry
/// the id of their category.
/// </summary>
public sealed record PaymentMethodOption(string Code, string Label, Guid? CategoryId = null);

/// <summary>Card-brand choice for a manually keyed card sale.</summary>
public sealed record CardBrandOption(string Code, string Label)
{
    public override string ToString() => Label;
}

/// <summary>A charge being attended to — a Pix QR the customer scans with their bank app, or a note asking the attendant to take the customer's card — shown until it is confirmed.</summary>
public sealed class ChargeViewModel
{
    public ChargeViewModel(PaymentChargeResponse charge)
    {
        Id = charge.Id;
        IsPix = charge.Channel is "PIX_QR";
        // Only a Pix charge whose provider is something other than the plain "PIX_QR" provider
        // counts as bank-confirmed; a static Pix QR always needs the attendant to confirm it by
        // hand.
        ConfirmedByBank = charge.Channel is "PIX_QR" && charge.Provider is not "PIX_QR";
        // Any channel other than "PIX_QR" is treated as a card-reader charge. For Pix, the
        // provider name is appended only when a named bank provider handles the charge.
        Title = charge.Channel is not "PIX_QR"
            ? "Aguardando na maquininha" + (charge.ProviderName is null ? string.Empty : " (" + charge.ProviderName + ")")
            : charge.Provider is "PIX_QR" ? "Pix aguardando o cliente"
            : charge.ProviderName is null ? "Pix aguardando o cliente"
            : "Pix aguardando o cliente (" + charge.ProviderName + ")";
        DetailText = charge.Detail ?? string.Empty;
        AmountText = Money.Format(charge.AmountCents);
        // A category name takes precedence over the generic method label, so category-based
        // payment methods show their own name.
        MethodText = charge.CategoryName ?? Labels.PaymentMethod(charge.Method);
        Modules = charge.QrModules;
        Payload = charge.QrPayload ?? string.Empty;
        // The card-reader hint mentions the expiry time only when the response carries one. The
        // Pix hint differs between a static QR, which needs a manual check in the bank app, and a
        // provider-confirmed Pix.
        HintText = charge.Channel is not "PIX_QR"
            ? "O cliente escolhe débito ou crédito na maquininha."
              + (charge.ExpiresAt is { } expires
                  ? " Se ninguém pagar, o pedido sai dela às " + Labels.Time(expires) + "."
                  : string.Empty)
            : charge.Provider is "PIX_QR"
                ? "Confirme só depois de ver o Pix no aplicativo do banco. O QR vale para este valor, uma vez."
                : "O banco confirma o Pix sozinho. Se o cliente mostrar o comprovante antes, você pode confirmar aqui.";
    }

    /// <summary>The payment id the attendant cancels or confirms against.</summary>
    public Guid Id { get; }

    public bool IsPix { get; }

    /// <summary>The other kind of charge: the card reader.</summary>
    public bool IsTerminal => !IsPix;

    /// <summary>True when a bank provider confirms the Pix by itself; the attendant then has nothing to confirm.</summary>
    public bool ConfirmedByBank { get; }

    public string Title { get; }

    public string DetailText { get; }

    public bool HasDetail => DetailText.Length > 0;

    public string AmountText { get; }

    public string MethodText { get; }

    public IReadOnlyList<string> Modules { get; }

    public string Payload { get; }

    public string HintText { get; }

    public string AccessibleName => $"{Title}: {MethodText} {AmountText}";
}

/// <summary>One way to split a bill.</summary>
public sealed record SplitModeOption(string Code, string Label);

/// <summary>
/// One bill line with one assignment checkbox per table guest, so several
/// guests can share the same thing.
/// </summary>
public sealed class BillLineViewModel
{
    public BillLineViewModel(BillLineResponse line)
    {
        Id = line.Id;
        QuantityText = $"{line.Quantity}×";
        Description = line.Description;
        UnitPriceText = Money.Format(line.UnitPriceCents);
        HasDiscount = line.DiscountCents != 0;
        DiscountText = line.DiscountCents != 0 ? " · desconto " + Money.Format(line.DiscountCents) : string.Empty;
        TotalText = Money.Format(line.TotalCents);
        Assignments = new ObservableCollection<LineAssignmentViewModel>();
    }

    public Guid Id { get; }

    public string QuantityText { get; }

    public string Description { get; }

    public string UnitPriceText { get; }

    public bool HasDiscount { get; }

    public string DiscountText { get; }

    public string TotalText { get; }

    public ObservableCollection<LineAssignmentViewModel> Assignments { get; }

    /// <summary>Resizes the checkbox row to the current guest count — grow by adding, shrink by deleting the rightmost — keeping ticks that remain valid.</summary>
    internal void SetPeople(int count)
    {
        // Shrinking removes from the end, so guests 1..count keep their ticks and only the guests
        // that no longer exist lose theirs.
        while (Assignments.Count > count)
        {
            Assignments.RemoveAt(Assignments.Count - 1);
        }

        // New checkboxes are numbered from the current count plus one, so with 2 existing and a
        // count of 4 this adds P3 and P4. Person numbers stay 1-based and contiguous.
        while (Assignments.Count < count)
        {
            Assignments.Add(new LineAssignmentViewModel(Assignments.Count + 1, Description));
        }
    }
}

/// <summary>One guest's checkbox for one bill line. Checked means that guest shares this line.</summary>
public sealed partial class LineAssignmentViewModel(int person, string lineDescription) : ObservableObject
{
    public int Person { get; } = person;

    public string Label { get; } = $"P{person}";

    public string AccessibleName { get; } = $"{lineDescription}: pessoa {person}";

    [ObservableProperty]
    public partial bool IsAssigned { get; set; }
}

/// <summary>One party of the even split: how many reais they pay.</summary>
public sealed partial class AmountPartInputViewModel : ObservableObject
{
    public AmountPartInputViewModel(string label, Action<AmountPartInputViewModel> remove)
    {
        Label = label;
        AmountText = string.Empty;
        // The row hands itself to the owner's callback; the owner decides how to remove it from
        // its list.
        RemoveCommand = new RelayCommand(() => remove(this));
    }

    [ObservableProperty]
    public partial string Label { get; set; }

    [ObservableProperty]
    public partial string AmountText { get; set; }

    public IRelayCommand RemoveCommand { get; }
}

/// <summary>Split share row, with how much of it is paid.</summary>
public sealed class SplitPartViewModel
{
    public SplitPartViewModel(SplitPartResponse part, string? customerName = null)
    {
        Id = part.Id;
        TabId = part.TabId;
        // With a customer name the label reads "Label · Name"; without one, the share's own label
        // is used unchanged.
        Label = customerName is null ? part.Label : part.Label + " · " + customerName;
        Settled = part.Settled;
        BalanceCents = part.BalanceCents;
        AmountText = Money.Format(part.AmountCents);
        PaidText = "pago " + Money.Format(part.PaidCents);
        StatusText = part.Settled ? "Quitada" : "Em aberto";
    }

    public Guid Id { get; }

    /// <summary>Slip the share belongs to, when it has one.</summary>
    public Guid? TabId { get; }

    public string Label { get; }

    public bool Settled { get; }

    public long BalanceCents { get; }

    public string AmountText { get; }

    public string PaidText { get; }

    public string StatusText { get; }

    public string AccessibleName => $"{Label}, {AmountText}, {PaidText}, {StatusText}";
}

/// <summary>Payment row with an optional refund action.</summary>
public sealed class PaymentRowViewModel
{
    public PaymentRowViewModel(PaymentResponse payment, IReadOnlyList<SplitPartResponse>? parts, Action<PaymentRowViewModel>? refund)
    {
        Id = payment.Id;
        MethodText = payment.CategoryName ?? Labels.PaymentMethod(payment.Method);
        AmountText = Money.Format(payment.AmountCents);
        StatusText = Labels.PaymentStatus(payment.Status);
        var details = new List<string> { Labels.Time(payment.CreatedAt) };
        if (payment.TenderedCents is { } tendered)
        {
            details.Add("recebido " + Money.Format(tendered));
        }

        // Change is listed only when positive, while any tendered amount, including zero, is
        // listed.
        if (payment.ChangeCents > 0)
        {
            details.Add("troco " + Money.Format(payment.ChangeCents));
        }

        if (payment.BillSplitPartId is { } partId)
        {
            // The share label is added only when the given parts list contains the share; a null
            // list or an unknown id adds nothing.
            var part = parts?.FirstOrDefault(p => p.Id == partId);
            if (part is not null)
            {
                details.Add(part.Label);
            }
        }

        if (!string.IsNullOrWhiteSpace(payment.CardBrand))
        {
            details.Add(Labels.CardBrand(payment.CardBrand));
        }

        if (!string.IsNullOrWhiteSpace(payment.AuthorizationCode))
        {
            details.Add("aut. " + payment.AuthorizationCode);
        }

        if (!string.IsNullOrWhiteSpace(payment.Nsu))
        {
            details.Add("NSU " + payment.Nsu);
        }

        if (payment.Integrated)
        {
            details.Add("maquininha integrada");
        }

        if (!string.IsNullOrWhiteSpace(payment.Reference))
        {
            details.Add("ref. " + payment.Reference);
        }

        if (payment.RefundedCents > 0)
        {
            details.Add("estornado " + Money.Format(payment.RefundedCents));
        }

        // The creation time always comes first, so DetailsText is never empty.
        DetailsText = string.Join(" · ", details);
        // The service fee is shown only alongside a waiter name; a fee without a waiter is not
        // displayed.
        WaiterText = payment.WaiterName is null
            ? string.Empty
            : payment.ServiceFeeCents is { } fee
                ? payment.WaiterName + " · serviço " + Money.Format(fee)
                : payment.WaiterName;
        RefundableCents = payment.RefundableCents;
        // The refund command exists only when a handler was given and something is still
        // refundable, so CanRefund is false for fully refunded payments and for read-only lists.
        if (refund is not null && RefundableCents > 0)
        {
            RefundCommand = new RelayCommand(() => refund(this));
        }
    }

    public Guid Id { get; }

    public string MethodText { get; }

    public string AmountText { get; }

    public string StatusText { get; }

    public string DetailsText { get; }

    public string WaiterText { get; }

    public bool HasWaiter => WaiterText.Length > 0;

    public long RefundableCents { get; }

    public IRelayCommand? RefundCommand { get; }

    public bool CanRefund => RefundCommand is not null;

    public string AccessibleName => $"{MethodText} {AmountText}, {StatusText}, {DetailsText}";

    public string RefundAccessibleName => "Estornar pagamento " + MethodText + " " + AmountText;
}
