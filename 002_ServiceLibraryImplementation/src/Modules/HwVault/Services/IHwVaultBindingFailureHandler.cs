using System.Threading.Tasks;

namespace ServiceLibrary.Implementation.Modules.HwVault.Services
{
    /// <summary>
    /// Pass the reason the ceremony captured for this attempt, not one held over from an earlier
    /// failure, because it reaches the corpse as given.
    /// </summary>
    internal interface IHwVaultBindingFailureHandler
    {
        /// <summary>
        /// Ends the attempt: closes the vault's session, resumes the watcher, finalizes the workflow as
        /// failed, and raises ConnectionEnded with the binding-failure reason carried over the wire
        /// </summary>
        /// <param name="hwVaultId">
        /// The matching key <see cref="IHwVaultBindingCoordinator.BeginAttempt"/> took
        /// </param>
        /// <param name="reason">
        /// Why the vault ended its own connection. The workflow leaves the reason empty when the vault
        /// clears the pairing without one, so the ceremony captures its own first so the corpse does not
        /// carry a stale earlier failure
        /// </param>
        Task EndConnectionAsync(string hwVaultId, HwVaultBindingFailureReason reason);
    }
}
