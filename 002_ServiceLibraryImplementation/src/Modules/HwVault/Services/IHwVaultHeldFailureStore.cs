using SolriRio.Common.PubSubMessages.HwVault;
using System;

namespace ServiceLibrary.Implementation.Modules.HwVault.Services
{
    /// <summary>
    /// There is one held failure per Windows device id. Set replaces it, Clear forgets it, and
    /// Changed fires with the id so a listener re-reads just that vault.
    /// </summary>
    internal interface IHwVaultHeldFailureStore
    {
        /// <summary>
        /// Raised whenever the held failure for a key changes, the argument being the key
        /// </summary>
        event EventHandler<string> Changed;

        /// <summary>
        /// Returns the held failure, or null when none is recorded
        /// </summary>
        HwVaultHeldFailureDto? Get(string windowsDeviceId);

        /// <summary>
        /// Replaces whatever was held. Never empty - a vault with nothing to report is Clear's job
        /// </summary>
        void Set(string windowsDeviceId, HwVaultHeldFailureDto failure);

        /// <summary>
        /// Forgets the failure. Called by the client the moment the user declines it, so a declined
        /// failure cannot be re-offered
        /// </summary>
        void Clear(string windowsDeviceId);
    }
}
