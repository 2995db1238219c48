using SolriRio.Common.PubSubMessages.HwVault;
using SolriRio.Core.Modules.HwVault;

namespace SolriRio.Modules.HwVaultAuthentication;

/// <summary>
/// Coordinates the user-facing unlock sequence for an HW Vault user service.
/// </summary>
internal interface IHwVaultAuthenticationFlow
{
    /// <summary>Presents the authentication dialog. See <see cref="IHwVaultAuthenticationProgress"/> for completion status.</summary>
    Task<bool> AuthenticateAsync(
        HwVaultDeviceDto device,
        IHwVaultSessionClient client,
        CancellationToken cancellationToken = default);
}
