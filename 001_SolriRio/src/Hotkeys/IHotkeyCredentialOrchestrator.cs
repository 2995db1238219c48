/*
 * Contract for asynchronously handling a hotkey action in the context of the current foreground
 * app's info.
 */
using System.Threading;
using System.Threading.Tasks;
using Valvavan.ARM;

namespace SolriRio.Hotkeys;

public interface IHotkeyCredentialOrchestrator
{
    Task HandleAsync(
        HotkeyAction action,
        AppInfo foreground,
        CancellationToken cancellationToken);
}
