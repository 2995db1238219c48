namespace SolriRio.Common.PubSubMessages.HwVault;

// How the guided binding-time reset ended.
public enum HwVaultBindingResetOutcome : int
{
    /// <summary>
    /// Wiped is 0, so a default-initialized outcome reads as a completed wipe.
    /// </summary>
    Wiped = 0,
    Declined = 1,
    Failed = 2,
}
