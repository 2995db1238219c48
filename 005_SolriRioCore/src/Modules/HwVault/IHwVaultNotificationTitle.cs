namespace SolriRio.Core.Modules.HwVault
{
    /// <summary>
    /// Both members always return a title, using the "Valvavan Key" default rather than null when
    /// no vault resolves.
    /// </summary>
    public interface IHwVaultNotificationTitle
    {
        /// <summary>
        /// Returns the device-branded notification title for the supplied vault id.
        /// Falls back to the default "Valvavan Key" label when the device is unknown.
        /// </summary>
        string ForVault(string windowsDeviceId);

        /// <summary>
        /// Returns the device-branded notification title for the current primary
        /// eligible vault. Falls back to "Valvavan Key" when none is available.
        /// </summary>
        string ForPrimaryVault();
    }
}
