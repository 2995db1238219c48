using SolriRio.Common.PubSubMessages.HwVault;
using ServiceLibrary.Implementation.Modules.HwVault.ConnectionWorkflow;

namespace ServiceLibrary.Implementation.Modules.HwVault.Services;

/// <summary>
/// Maps a terminal <see cref="HwVaultConnectionWorkflowExitKind"/> the server refused onto the
/// transient failure kind the UI keys off. Kinds with no transient form map to <see langword="null"/>.
/// </summary>
internal static class HwVaultHeldFailureMapping
{
    public static HwVaultHeldFailureDto? FromExitKind(HwVaultConnectionWorkflowExitKind exitKind)
    {
        // Kinds the server did not refuse, and any future kind, fall through to null, so the UI
        // shows no held failure for them.
        return exitKind switch
        {
            HwVaultConnectionWorkflowExitKind.VaultNotAssigned => HwVaultHeldFailureDto.VaultNotAssigned,
            HwVaultConnectionWorkflowExitKind.VaultNotFoundOnServer => HwVaultHeldFailureDto.VaultNotFoundOnServer,
            HwVaultConnectionWorkflowExitKind.ServerVerdictUnavailable => HwVaultHeldFailureDto.ServerVerdictUnavailable,
            HwVaultConnectionWorkflowExitKind.WorkstationNotApproved => HwVaultHeldFailureDto.WorkstationNotApproved,
            HwVaultConnectionWorkflowExitKind.ServerWipeNotCompleted => HwVaultHeldFailureDto.ServerWipeNotCompleted,
            _ => null,
        };
    }
}
