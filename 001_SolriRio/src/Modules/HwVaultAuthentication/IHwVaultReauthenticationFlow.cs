using SolriRio.Common.PubSubMessages.HwVault;
using SolriRio.Core.Modules.HwVault;

namespace SolriRio.Modules.HwVaultAuthentication;

/// <summary>
/// Whether the user got past the HW Vault user action this time.
/// </summary>
internal enum HwVaultAuthenticationResult
{
    /// <summary>
    /// The user completed the vault action and the session is usable.
    /// </summary>
    Authenticated,

    /// <summary>
    /// The user cancelled or the vault action ended without success.
    /// </summary>
    NotCompleted,

    /// <summary>
    /// The outcome was already shown to the user, so callers should not report it again.
    /// </summary>
    Reported
}

/// <summary>
/// Coordinates the user-facing reauthentication sequence for a HW Vault user service.
/// </summary>
internal interface IHwVaultReauthenticationFlow
{
    /// <summary>
    /// Returns one of three outcomes instead of a bool so callers can tell a reported failure
    /// apart.
    /// </summary>
    Task<HwVaultAuthenticationResult> ReauthenticateAsync(
        HwVaultDeviceDto device,
        IHwVaultSessionClient client,
        CancellationToken cancellationToken = default);
}
