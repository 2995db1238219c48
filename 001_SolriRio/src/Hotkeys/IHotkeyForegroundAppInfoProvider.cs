/*
 * Contract that asynchronously supplies an AppInfo describing the current foreground application.
 */
using System.Threading;
using System.Threading.Tasks;
using Valvavan.ARM;

namespace SolriRio.Hotkeys;

public interface IHotkeyForegroundAppInfoProvider
{
    Task<AppInfo> GetForegroundAsync(CancellationToken cancellationToken);
}
