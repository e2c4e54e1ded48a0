using CommunityToolkit.Mvvm.ComponentModel;
using Solretor.Contracts;
using Solretor.Desktop.Services;

namespace Solretor.Desktop.ViewModels;

/// <summary>One counting field of the operations form — a cash method, or one card-category tie total. The same buckets the operations summary compares against.</summary>
public sealed partial class ConferenceCountViewModel : ObservableObject
{
    private readonly Action _changed;

    public ConferenceCountViewModel(ConferenceLine line, string counted, Action changed)
    {
        _changed = changed;
        Key = KeyOf(line);
        Method = line.Method;
        CategoryId = line.CategoryId;
        Label = line.Name ?? Labels.PaymentMethod(line.Method);
        ExpectedCents = line.ExpectedCents;
        ExpectedText = Money.FormatNumber(line.ExpectedCents);
        IsCountable = line.Countable;
        IsDrawer = line.Method == "CASH";
        CountedText = counted;
    }

    /// <summary>The identity the server uses to match counts: the card category when the line names one, otherwise the method — the two never collide.</summary>
    public static string KeyOf(ConferenceLine line) => line.CategoryId?.ToString() ?? line.Method;

    public string Key { get; }

    public string Method { get; }

    public Guid? CategoryId { get; }

    public string Label { get; }

    public long ExpectedCents { get; }

    public string ExpectedText { get; }

    public bool IsCountable { get; }

    public bool IsDrawer { get; }

    public string AccessibleName => IsDrawer
        ? Label + " contado na gaveta, esperado " + Money.Format(ExpectedCents)
        : Label + " contado, esperado " + Money.Format(ExpectedCents);

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DifferenceCents), nameof(DifferenceText), nameof(IsDivergent))]
    public partial string CountedText { get; set; }

    /// <summary>Counted − expected in cents; null while the count is not filled in.</summary>
    public long? DifferenceCents =>
        !IsCountable || string.IsNullOrWhiteSpace(CountedText) || !MoneyInput.TryParseCents(CountedText, out var counted, out _)
            ? null
            : checked(counted - ExpectedCents);

    public string DifferenceText => DifferenceCents is { } difference ? Labels.DifferenceShort(difference) : "—";

    public bool IsDivergent => DifferenceCents is not (null or 0);

    /// <summary>
    /// Runs after every change to the counted text so the owning form can react, for example by
    /// recomputing totals.
    /// </summary>
    partial void OnCountedTextChanged(string value) => _changed();
}

/// <summary>One line of the breakdown per waiter: what the commission module attributes, what has already been paid out through receipts, and what is owed.</summary>
public sealed class WaiterFeeRowViewModel
{
    public WaiterFeeRowViewModel(ServiceFeeWaiterResponse waiter)
    {
        WaiterUserId = waiter.WaiterUserId;
        Name = waiter.WaiterName;
        PendingCents = waiter.PendingCents;
        AccruedText = Money.Format(waiter.AccruedCents);
        PaidOutText = Money.Format(waiter.PaidOutCents);
        PendingText = Money.Format(waiter.PendingCents);
    }

    public Guid WaiterUserId { get; }

    public string Name { get; }

    /// <summary>What is owed — it starts the payout for this waiter.</summary>
    public long PendingCents { get; }

    public string AccruedText { get; }

    public string PaidOutText { get; }

    public string PendingText { get; }

    public string AccessibleName => $"{Name}: acumulado {AccruedText}, repassado {PaidOutText}, pendente {PendingText}";
}
