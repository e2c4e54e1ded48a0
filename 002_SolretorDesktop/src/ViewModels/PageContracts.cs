using System;
using System.Threading.Tasks;
using Solretor.Contracts;

namespace Solretor.Desktop.ViewModels;

/// <summary>A page the shell shows: it reads its data when shown, without blocking the shell.</summary>
public interface IPageViewModel
{
    Task LoadAsync();
}

/// <summary>A page that follows the server's live events while it is on screen.</summary>
public interface IRealtimeAware
{
    /// <summary>Called on the UI thread for every event of the unit (heartbeats excluded).</summary>
    void OnRealtimeMessage(RealtimeMessage message);

    /// <summary>
    /// The live connection came back after a drop: events may have been missed, so the page reads
    /// everything again.
    /// </summary>
    Task ResyncAsync();
}

/// <summary>How a page moves the operator to another screen of the shell.</summary>
public interface INavigator
{
    void OpenSession(Guid sessionId);

    void OpenBill(Guid sessionId);

    void ShowFloor();
}

/// <summary>A page that does something with a scanned comanda number.</summary>
public interface IComandaScanTarget
{
    Task OnComandaScannedAsync(int number);
}

/// <summary>
/// What the plan canvas reports about gestures. Keys are <see cref="PlanShape.Key"/>; distances are
/// in plan units, measured from where the gesture started, and <c>done</c> marks the release.
/// </summary>
public interface IPlanCanvasHost
{
    void Tap(string key);

    void TapEmpty();

    void Drag(string key, double totalDx, double totalDy, bool done);

    void Resize(string key, double totalDx, double totalDy, bool done);
}

/// <summary>The colour family a shape is drawn in: a table's situation, or neutral.</summary>
public enum PlanTone
{
    Neutral,
    Free,
    Occupied,
    AwaitingPayment,
    Late,
    Cleaning,
    Inactive,
}

/// <summary>What a shape on the plan is; each kind is drawn and layered its own way.</summary>
public enum PlanShapeKind
{
    Table,
    Region,
    Wall,
    Door,
    Bar,
    Station,
}

/// <summary>A table's situation on the floor, as the tiles and the legend show it.</summary>
public enum TableTileStatus
{
    Free,
    Occupied,
    AwaitingPayment,
    Late,
    Cleaning,
    Inactive,
    /// <summary>Seated, with the bill being closed; counted as occupied.</summary>
    Closing,
}
