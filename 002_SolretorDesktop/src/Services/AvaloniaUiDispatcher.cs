using Avalonia.Threading;

namespace Solretor.Desktop.Services;

/// <summary>
/// Hands work to the thread that owns the screens. Network callbacks arrive on pool threads and
/// must pass through here before they touch a bound property.
/// </summary>
public interface IUiDispatcher
{
    void Post(Action action);
}

/// <summary>Queues the action on Avalonia's UI thread; it runs after Post returns.</summary>
public sealed class AvaloniaUiDispatcher : IUiDispatcher
{
    public void Post(Action action) => Dispatcher.UIThread.Post(action);
}
