/*
 * Returns details of the app currently in the foreground. Cancellation is checked only before the
 * call, because the token is not forwarded.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Valvavan.ARM;

namespace SolriRio.UserActions;

public sealed class ForegroundAppInfoProvider : IForegroundAppInfoProvider
{
    public async Task<AppInfo> GetForegroundAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return await AppInfoFactory.GetCurrentAppInfoAsync();
    }
}
