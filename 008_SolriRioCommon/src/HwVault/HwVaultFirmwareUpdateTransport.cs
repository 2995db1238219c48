namespace SolriRio.Common.HwVault;

// Host-transport identity of a firmware update attempt.
public enum HwVaultFirmwareUpdateTransport
{
    // Wired update.
    Usb,
    // Wireless update.
    Ble,
}
