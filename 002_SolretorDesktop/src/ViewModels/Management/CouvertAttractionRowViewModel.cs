/*
 * Turns one attraction response into fixed display strings and flags at construction, so the list
 * binds to values that never change; the state text depends only on Active and the caller's
 * isToday.
 */
using System.Globalization;
using Solretor.Contracts;
using Solretor.Desktop.Services;

namespace Solretor.Desktop.ViewModels.Management;

/// <summary>One attraction, pre-rendered for the list — cancelled rows are shown struck-through, not hidden</summary>
public sealed class CouvertAttractionRowViewModel
{
    public CouvertAttractionRowViewModel(CouvertAttractionResponse attraction, bool isToday)
    {
        // PerformsOn becomes a midnight DateTime so it can be formatted with the pt-BR culture,
        // which gives the weekday abbreviation in Portuguese.
        DayText = attraction.PerformsOn.ToDateTime(TimeOnly.MinValue).ToString("ddd dd/MM", Br);
        Name = attraction.Name;
        WindowText = $"{attraction.StartsAt} – {attraction.EndsAt}";
        AmountText = Money.Format(attraction.AmountCents);
        // Cancellation is checked first, so a cancelled attraction on today shows "Cancelada", not
        // "Hoje".
        StateText = !attraction.Active ? "Cancelada" : isToday ? "Hoje" : "Agendada";
        IsToday = isToday;
        IsCancelled = !attraction.Active;
        AccessibleName = $"{attraction.Name}, {attraction.PerformsOn:dd/MM}, {attraction.StartsAt} às {attraction.EndsAt}, {Money.Format(attraction.AmountCents)} por pessoa";
    }

    private static readonly CultureInfo Br = CultureInfo.GetCultureInfo("pt-BR");

    public string DayText { get; }

    public string Name { get; }

    public string WindowText { get; }

    public string AmountText { get; }

    public string StateText { get; }

    public bool IsToday { get; }

    public bool IsCancelled { get; }

    public string AccessibleName { get; }
}
