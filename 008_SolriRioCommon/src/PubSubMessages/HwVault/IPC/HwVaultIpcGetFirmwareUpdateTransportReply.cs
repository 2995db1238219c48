using SolriRio.Common.HwVault;

namespace SolriRio.Common.PubSubMessages.HwVault.IPC;

/// <summary>
/// Terminal RPC response for the firmware update transport plan.
/// </summary>
public sealed class HwVaultIpcGetFirmwareUpdateTransportReply
{
    public HwVaultIpcGetFirmwareUpdateTransportReply(
        HwVaultIpcRpcContext context,
        HwVaultIpcRpcResult<HwVaultFirmwareUpdatePlan> result)
    {
        // On success the result wraps the firmware update plan; context and result are stored
        // unchecked.
        Context = context;
        Result = result;
    }

    public HwVaultIpcRpcContext Context { get; }

    public HwVaultIpcRpcResult<HwVaultFirmwareUpdatePlan> Result { get; }
}
