using Microsoft.UI.Dispatching;
using SolriRio.Contracts.Services;

namespace SolriRio.Services;

/// <summary>
/// Queues work on the dispatcher queue of the UI thread it was created with.
/// </summary>
public sealed class UiDispatcher : IUiDispatcher
{
    private readonly DispatcherQueue _dispatcherQueue;

    public UiDispatcher(DispatcherQueue dispatcherQueue)
    {
        _dispatcherQueue = dispatcherQueue ?? throw new ArgumentNullException(nameof(dispatcherQueue));
    }

    public void Run(Action action) => _dispatcherQueue.TryEnqueue(() => action());
}
