using SolriRio.Common.HwVault;

namespace ServiceLibrary.Implementation.Modules.HwVault.Services
{
    /// <summary>
    /// Holds the newest firmware version each connected vault reports as available, so the desktop can
    /// ask whether to install it. Kept in the service because the service owns the vaults' sessions;
    /// the desktop never sees firmware bytes, only this offer
    /// </summary>
    internal interface IHwVaultFirmwareOffers
    {
        /// <summary>
        /// Records the offer to check after a connection. Null from the server is recorded too - it
        /// overwrites anything left from the last connection, so a vault that comes back current does
        /// not keep an offer from its previous connection
        /// </summary>
        void Record(string windowsDeviceId, HwVaultFirmwareOffer offer);

        void Clear(string windowsDeviceId);

        /// <summary>
        /// Null when nothing was recorded or the last record carried no offer; callers treat both
        /// as nothing to install.
        /// </summary>
        HwVaultFirmwareOffer TryGet(string windowsDeviceId);
    }
}
