/*
 * Returns information about the current foreground application asynchronously, and can be
 * cancelled.
 */
using Valvavan.ARM;

namespace SolriRio.UserActions;

public interface IForegroundAppInfoProvider
{
    Task<AppInfo> GetForegroundAsync(CancellationToken cancellationToken);
}
