using SolriRio.Common.PubSubMessages.HwVault;
using SolriRio.Core.Modules.HwVault;
using SolriRio.Modules.HwVaultBinding;

namespace SolriRio.Modules.HwVaultAuthentication;

/// <summary>
/// Services asking for authentication (e.g. the password manager) depend on this abstraction.
/// </summary>
public interface IHwVaultReauthentication
{
    /// <summary>
    /// Runs the action, asking for sign-in again if needed; beforeRetry may veto the retry by
    /// returning false.
    /// </summary>
    Task<bool> RunAsync(
        Func<CancellationToken, Task> action,
        CancellationToken cancellationToken,
        Func<CancellationToken, Task<bool>>? beforeRetry = null);

    /// <summary>
    /// Asks the user to sign in again; false means not authenticated.
    /// </summary>
    Task<bool> AuthenticateAsync(CancellationToken cancellationToken);
}
