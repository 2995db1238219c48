namespace SolriRio.Common.PubSubMessages.HwVault;

// Deferred-failure class a hardware vault's sync attempt carries. The class decides which recovery dialog the workstation offers.
public enum HwVaultHeldFailureDto : int
{
    /// <summary>
    /// None is 0, so a default value means no held failure.
    /// </summary>
    None = 0,
    VaultNotAssigned = 1,
    VaultNotFoundOnServer = 2,
    ServerVerdictUnavailable = 3,
    ServerWipeNotCompleted = 4,
    WorkstationNotApproved = 5,
}
