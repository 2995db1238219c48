namespace SolriRio.Modules.HwVaultBinding;

internal interface IHwVaultBindingResetListener
{
    /// <summary>
    /// Returns true if a reset or unbind intent is pending for the given HW Vault.
    /// </summary>
    bool IsResetPending(string hwVaultId);

    /// <summary>
    /// Raised when the pending state changes; read IsResetPending again for the new value.
    /// </summary>
    event EventHandler? ResetPendingChanged;
}
