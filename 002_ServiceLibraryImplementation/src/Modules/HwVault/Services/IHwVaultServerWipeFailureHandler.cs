using SolriRio.Common.PubSubMessages.HwVault;
using System.Threading.Tasks;

namespace ServiceLibrary.Implementation.Modules.HwVault.Services
{
    /// <summary>
    /// This differs from the binding-failure handler in one step: the watcher is left suspended, so
    /// the replayed wipe cannot trigger a fresh reconnect.
    /// </summary>
    internal interface IHwVaultServerWipeFailureHandler
    {
        /// <summary>
        /// Ends the attempt without resuming the watcher, so the reconnect trigger stays suppressed. A
        /// server wipe ends with its replay on, which would otherwise reconnect the same vault again on
        /// its own
        /// </summary>
        /// <param name="hwVaultId">
        /// The matching key <see cref="IHwVaultBindingCoordinator.BeginAttempt"/> took
        /// </param>
        /// <param name="outcome">
        /// Why the vault ended its own connection, carried over the wire by name
        /// </param>
        Task EndConnectionAsync(string hwVaultId, HwVaultServerWipeOutcome outcome);
    }
}
