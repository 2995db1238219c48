/*
 * Contract that receives a hotkey action and handles it asynchronously, with cancellation.
 */
using System.Threading;
using System.Threading.Tasks;

namespace SolriRio.Hotkeys;

public interface IHotkeyActionRouter
{
    Task HandleAsync(HotkeyAction action, CancellationToken cancellationToken);
}
