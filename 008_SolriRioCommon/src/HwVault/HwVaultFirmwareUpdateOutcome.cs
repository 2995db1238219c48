namespace SolriRio.Common.HwVault;

// How a firmware update ended for the host that ran it.
public enum HwVaultFirmwareUpdateOutcome
{
    /// <summary>
    /// Success is zero, so a default-initialized outcome reads as Success.
    /// </summary>
    Success,
    DownloadFailed,
    AlreadyUpToDate,
    SwapRefused,
    Stalled,
    Offline,
    Busy,
    Failed,
    Cancelled,
    UsbKeyRequired,
    NotOffered,
}
