using System.Threading.Tasks;

namespace ServiceLibrary.Implementation.Modules.HwVault.Services
{
    /// <summary>
    /// Ends a vault-initiated connection outside the coordinator's own paper-end path, re-registering
    /// the desktop's cached HwVaultDto as an unconnected corpse before publishing that over
    /// DeviceChangedEvent - DisconnectAsync's own closing republish restricts itself to connections its
    /// own workflow started, so it leaves the vault's original registration behind for another
    /// device's update to be sent but never retires it. One re-register/publish, then EndAttempt
    /// closes the session and its watchers and calls ConnectionEnded on the client
    /// </summary>
    internal interface IHwVaultConnectionEnder
    {
        /// <param name="hwVaultId">
        /// The matching key <see cref="IHwVaultBindingCoordinator.BeginAttempt"/> took
        /// </param>
        /// <param name="messageKey">
        /// The localization key the desktop's corpse renders, carried over the wire verbatim
        /// </param>
        Task EndAsync(string hwVaultId, string messageKey);
    }
}
