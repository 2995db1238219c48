namespace SolriRio.Common.HwVault;

public enum HwVaultIpcPinAuthOutcomeKind
{
    /// <summary>
    /// Implicit values from Success = 0, with ChangeRequired at 5. Add new members only after it.
    /// </summary>
    Success,
    WrongPin,
    BootLocked,
    FullLocked,
    InvalidState,
    // The device demands the PIN be changed.
    ChangeRequired,
}
