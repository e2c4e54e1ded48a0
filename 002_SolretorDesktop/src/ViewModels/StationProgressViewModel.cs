/*
 * Summarises one station's items for an order: quantities grouped by product name, an overall
 * state, and a waiting time measured against the given clock.
 */
using Solretor.Contracts;
using Solretor.Desktop.Services;

namespace Solretor.Desktop.ViewModels;

public sealed class StationProgressViewModel
{
    public StationProgressViewModel(string name, IReadOnlyList<OrderItemResponse> items, DateTimeOffset now)
    {
        Name = name;
        ItemsText = string.Join(" · ", items
            .GroupBy(i => i.ProductName)
            .Select(g => $"{g.Sum(i => i.Quantity)}× {g.Key}"));

        // Items not READY count as open, so the station is ready when none are open, including
        // when the list is empty.
        var open = items.Where(i => i.Status != "READY").ToList();
        IsReady = open.Count == 0;
        IsInPreparation = open.Any(i => i.Status == "IN_PREPARATION");
        IsSubmitted = !IsReady && !IsInPreparation;
        StateText = IsReady ? "Pronto" : IsInPreparation ? "Em preparo" : "Enviado";

        // Waiting runs from the earliest start time of the open items, falling back to submit
        // time, or of all items once ready. When no time is present, Min over the null default
        // gives null and the text shows "—".
        DateTimeOffset? since = (IsReady ? items : open)
            .Select(i => i.PreparationStartedAt ?? i.SubmittedAt)
            .Where(at => at.HasValue)
            .DefaultIfEmpty()
            .Min();
        WaitingText = since is { } at ? Labels.Seconds((long)(now - at).TotalSeconds) : "—";
    }

    public string Name { get; }
    public string ItemsText { get; }
    public string StateText { get; }
    public string WaitingText { get; }
    public bool IsReady { get; }
    public bool IsInPreparation { get; }
    public bool IsSubmitted { get; }
    public string AccessibleName => $"{Name}: {ItemsText}, {StateText}, {WaitingText}";
}
