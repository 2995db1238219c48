/*
 * Contract exposing two asynchronously read flags: auto-creating a missing account and adding
 * Enter after input.
 */
using System.Threading;
using System.Threading.Tasks;

namespace SolriRio.Hotkeys;

public interface IHotkeyCredentialUserSettings
{
    Task<bool> GetAutoCreateAccountIfNotFoundAsync(CancellationToken cancellationToken);
    Task<bool> GetAddEnterAfterInputAsync(CancellationToken cancellationToken);
}
