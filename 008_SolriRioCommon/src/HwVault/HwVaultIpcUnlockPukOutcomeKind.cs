namespace SolriRio.Common.HwVault;

// Outcome of a PUK unlock against the vault.
public enum HwVaultIpcUnlockPukOutcomeKind
{
    /// <summary>
    /// Explicit values fix the numbers, with Error at 5. New kinds go after it.
    /// </summary>
    Success = 0,
    PukNotSet = 1,
    PukInvalid = 2,
    PukBlocked = 3,
    NotFullLocked = 4,
    Error = 5,
}
