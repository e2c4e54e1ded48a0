using Avalonia.Media;
using CommunityToolkit.Mvvm.Input;
using System.Globalization;
using Solretor.Contracts;
using Solretor.Desktop.Services;

namespace Solretor.Desktop.ViewModels;

/// <summary>An open session as a peer row for the middle list.</summary>
public sealed class SessionRowViewModel
{
    public SessionRowViewModel(SessionResponse session, Action<Guid> open)
    {
        Id = session.Id;
        CodeText = $"#{session.Code}";

        // The place: its tables by code or label, or the session's kind when it
        // has none, followed by the comandas carried on it.
        var tables = session.Tables?.Select(t => t.Code ?? t.Label ?? "?").ToList() ?? [];
        // Only tabs that carry a card number are listed; the number is appended after the place,
        // e.g. "Mesa 4 · comanda 12, 15".
        var cards = session.Tabs?.Where(t => t.CardNumber != null)
                                 .Select(t => t.CardNumber!.Value).ToList() ?? [];
        // With no tables the session kind names the place, and any unknown kind reads "Sem mesa";
        // one table takes the singular "Mesa", two or more "Mesas" joined by commas.
        var place = tables.Count == 0
            ? session.Kind switch
            {
                "COUNTER" => "Balcão",
                "TAKEAWAY" => "Retirada",
                _ => "Sem mesa",
            }
            : (tables.Count == 1 ? "Mesa " : "Mesas ") + string.Join(", ", tables);
        TablesText = cards.Count == 0 ? place : $"{place} · comanda {string.Join(", ", cards)}";

        WaiterText = session.WaiterName ?? "—";
        StatusText = Labels.SessionStatus(session.Status);
        // Only the exact status "AWAITING_PAYMENT" sets this flag; the shown text comes from
        // Labels separately.
        IsAwaitingPayment = session.Status == "AWAITING_PAYMENT";
        // Zero guests still takes the plural, e.g. "0 pessoas".
        GuestText = session.GuestCount == 1 ? "1 pessoa" : $"{session.GuestCount} pessoas";

        OpenedText = Labels.Time(session.OpenedAt);

        SentTotalText = Money.Format(session.SentTotalCents);
        DraftTotalText = Money.Format(session.DraftTotalCents);
        TotalText = Money.Format(session.TotalCents);
        // The command passes the session id back, so one open action can serve every row.
        OpenCommand = new RelayCommand(() => open(Id));
    }

    public Guid Id { get; }
    public string CodeText { get; }
    public string TablesText { get; }
    public string WaiterText { get; }
    public string StatusText { get; }
    public bool IsAwaitingPayment { get; }
    public string GuestText { get; }
    public string OpenedText { get; }
    public string SentTotalText { get; }
    public string DraftTotalText { get; }
    public string TotalText { get; }
    public IRelayCommand OpenCommand { get; }
    public string AccessibleName => $"Atendimento {CodeText}, {TablesText}, {StatusText}, total {TotalText}";
}

/// <summary>A free comanda number; it can be picked only when a pick action
/// is given.</summary>
public sealed class FreeComandaViewModel
{
    private Func<Task>? _pick;

    public FreeComandaViewModel(int number, Func<Task> pick)
    {
        _pick = pick;
        Number = number;
        NumberText = number.ToString(CultureInfo.InvariantCulture);
        // Pick runs only while an action is held; with none the command cannot execute, and a
        // direct call finishes at once.
        PickCommand = new AsyncRelayCommand(
            () => _pick?.Invoke() ?? Task.CompletedTask, () => _pick is not null);
    }

    public int Number { get; }
    public string NumberText { get; }
    public bool CanPick => _pick is not null;
    public IAsyncRelayCommand PickCommand { get; }
    public string AccessibleName => $"Comanda {Number} livre";
}

/// <summary>A comanda as a row; opening it runs the given action.</summary>
public sealed class ComandaRowViewModel
{
    public ComandaRowViewModel(ComandaResponse comanda, Action open)
    {
        NumberText = comanda.Number.ToString(CultureInfo.InvariantCulture);

        // The place it stands: its own tables, or the counter.
        var place = comanda.Tables.Count == 0 ? "Balcão" : string.Join(", ", comanda.Tables);
        PlaceText = comanda.CustomerName is { } customer ? $"{place} · {customer}" : place;

        // The shown amount adds items not yet sent to the consumed total, e.g. 2500 + 300 cents
        // formats as 2800.
        ConsumedText = Money.Format(comanda.ConsumedCents + comanda.DraftCents);
        OpenCommand = new RelayCommand(open);
        // The customer name is left out of the spoken name, and the counter is lowercase here.
        AccessibleName = $"Comanda {comanda.Number}, " +
                         $"{(comanda.Tables.Count == 0 ? "balcão" : string.Join(", ", comanda.Tables))}";
    }

    public string NumberText { get; }
    public string PlaceText { get; }
    public string ConsumedText { get; }
    public IRelayCommand OpenCommand { get; }
    public string AccessibleName { get; }
}

/// <summary>Where a new comanda is placed: no table, or a table by its id.</summary>
public sealed record ComandaPlaceOption(Guid? TableId, string Label)
{
    /// <summary>
    /// Returns only the label so a list or combo box shows it as the item text.
    /// </summary>
    public override string ToString() => Label;
}

/// <summary>Builds the customer request from name, phone and document; null
/// when all three are blank.</summary>
public static class GuestForm
{
    /// <summary>
    /// Any one non-blank field yields a request; the blank fields in it become null and the rest
    /// are trimmed.
    /// </summary>
    public static ComandaCustomerRequest? Request(string? name, string? phone, string? document) =>
        string.IsNullOrWhiteSpace(name) && string.IsNullOrWhiteSpace(phone) && string.IsNullOrWhiteSpace(document)
            ? null
            : new ComandaCustomerRequest(Blank(name), Blank(phone), Blank(document));

    private static string? Blank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
