using Solretor.Contracts;
using Solretor.Desktop.Services;

namespace Solretor.Desktop.ViewModels;

public sealed class CashMovementRowViewModel
{
    public CashMovementRowViewModel(CashMovementResponse movement)
    {
        KindText = Labels.CashMovementKind(movement.Kind);
        // Only these three kinds count as money leaving the register; any other kind, including an
        // unknown one, is shown with a plus sign.
        IsOutflow = movement.Kind is "WITHDRAWAL" or "REFUND" or "SERVICE_FEE";
        AmountText = (IsOutflow ? "- " : "+ ") + Money.Format(movement.AmountCents);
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
