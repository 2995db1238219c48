/*
 * Contract for an asynchronous, cancellable handler acting on the foreground app's information.
 */
using System.Threading;
using System.Threading.Tasks;
using Valvavan.ARM;

namespace SolriRio.Hotkeys;

public interface IHotkeyAddAccountOrchestrator
{
    Task HandleAsync(
        AppInfo foreground,
        CancellationToken cancellationToken);
}
