using Solretor.Contracts;
using Solretor.Desktop.Services;

namespace Solretor.Desktop.ViewModels;

public sealed class CashMovementRowViewModel
{
    public CashMovementRowViewModel(CashMovementResponse movement)
    {
        KindText = Labels.CashMovementKind(movement.Kind);
        // These three kinds, and any amount the server sends negative (it signs withdrawals and
        // adjustments), count as money leaving the register; the sign is shown once, before the value.
        IsOutflow = movement.Kind is "WITHDRAWAL" or "REFUND" or "SERVICE_FEE" || movement.AmountCents < 0;
        AmountText = (IsOutflow ? "- " : "+ ") + Money.Format(Math.Abs(movement.AmountCents));
        // The reason is appended only when it has visible text, so a blank reason leaves no
        // dangling separator.
        DetailsText = Labels.Time(movement.CreatedAt) + (string.IsNullOrWhiteSpace(movement.Reason) ? string.Empty : " · " + movement.Reason);
    }

    public string KindText { get; }

    public bool IsOutflow { get; }

    public string AmountText { get; }

    public string DetailsText { get; }

    public string AccessibleName => $"{KindText} {AmountText}, {DetailsText}";
}
