using SolriRio.Common.PubSubMessages.HwVault;
using SolriRio.Core.Modules.HwVault;

namespace SolriRio.Modules.HwVaultWipe;

/// <summary>
/// Cancelled and NotConfirmed both mean nothing was erased; Indeterminate means the wipe ran but
/// its end state is unknown.
/// </summary>
public enum HwVaultWipeFlowResult
{
    /// <summary>No wipe request was sent, or the request was rejected before execution.</summary>
    Cancelled,
    /// <summary>The HW Vault confirmed the wipe.</summary>
    Wiped,
    /// <summary>The user did not confirm the destructive action.</summary>
    NotConfirmed,
    /// <summary>The HW Vault rejected the requested action.</summary>
    Failed,
    /// <summary>The wipe was executed, but the final status could not be observed.</summary>
    Indeterminate
}

internal interface IHwVaultWipeFlow
{
    /// <summary>
    /// The reason is passed on so the confirmation can explain why the wipe is asked for.
    /// </summary>
    Task<HwVaultWipeFlowResult> WipeAsync(
        HwVaultDeviceDto device,
        IHwVaultSessionClient client,
        HwVaultWipeReason reason = HwVaultWipeReason.UserInitiated,
        CancellationToken cancellationToken = default);
}
