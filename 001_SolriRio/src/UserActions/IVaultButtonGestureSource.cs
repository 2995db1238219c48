/*
 * Starts a button gesture source bound to a given WinUI dispatcher queue.
 */
using Microsoft.UI.Dispatching;

namespace SolriRio.UserActions;

public interface IVaultButtonGestureSource
{
    void Start(DispatcherQueue dispatcherQueue);
}
