namespace SolriRio.Common.PubSubMessages.HwVault;

// Authentication states carried in IPC payloads. Append-only.
public enum HwVaultAuthStateDto : int
{
    /// <summary>
    /// Unknown is 0, so a default field decodes as Unknown. New states take 7 onward.
    /// </summary>
    Unknown = 0,
    Uninitialized = 1,
    Unauthenticated = 2,
    Authenticated = 3,
    BootLocked = 4,
    FullLocked = 5,
    PinChangeRequired = 6,
}
