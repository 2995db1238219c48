namespace SolriRio.Common.HwVault;

// USB-key restriction that keeps a firmware update download from starting.
public enum HwVaultFirmwareUpdateBlocker
{
    /// <summary>
    /// None is the zero value, so a default-initialized blocker means nothing blocks the download.
    /// </summary>
    None,
    NoUsbKey,
    SeveralUsbKeys,
    OtherUsbKey,
    UnrecognizedUsbKey,
}
