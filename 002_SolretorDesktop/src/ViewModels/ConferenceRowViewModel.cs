/*
 * Turns one ConferenceLine into fixed display text and flags for a conference table row; lines
 * that are not countable show a dash and are marked informative.
 */
using Solretor.Contracts;
using Solretor.Desktop.Services;

namespace Solretor.Desktop.ViewModels;

public sealed class ConferenceRowViewModel
{
    public ConferenceRowViewModel(ConferenceLine line)
    {
        MethodText = line.Name ?? Labels.PaymentMethod(line.Method);
        ExpectedText = Money.Format(line.ExpectedCents);
        CountedText = line.Countable ? Money.Format(line.CountedCents) : "—";
        DifferenceText = line.Countable ? Labels.Difference(line.DifferenceCents) : "—";
        // Divergence ignores Countable: any non-null, non-zero difference flags the row, e.g. -500
        // cents; a null difference never does.
        IsDivergent = line.DifferenceCents is not null && line.DifferenceCents != 0;
        IsInformative = !line.Countable;
    }

    public string MethodText { get; }

    public string ExpectedText { get; }

    public string CountedText { get; }

    public string DifferenceText { get; }

    public bool IsDivergent { get; }

    public bool IsInformative { get; }
}
