namespace SolriRio.Common.HwVault;

// Stable error taxonomy for HwVault IPC.
public enum HwVaultIpcErrorCode
{
    /// <summary>
    /// Values are explicit, so reordering members keeps the wire numbers. New codes take the next
    /// unused number, 15.
    /// </summary>
    Success = 0,
    NotAuthenticated = 1,
    UntrustedHwVault = 2,
    HwVaultOffline = 3,
    SessionBusy = 4,
    Timeout = 5,
    VersionNotSupported = 6,
    InvalidArgument = 7,
    Unknown = 8,
    WipeNotConfirmed = 9,
    HwVaultInvalidState = 10,
    HwVaultFirmwareOutdated = 11,
    HwVaultClientOutdated = 12,
    PinChangeRequired = 13,
    // Stored record not found.
    RecordNotFound = 14,
}
