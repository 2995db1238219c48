/*
 * Reply pairing a wipe call's RPC context with a result whose payload is a nullable bool, so null
 * is possible besides true and false.
 */
using SolriRio.Common.HwVault;

namespace SolriRio.Common.PubSubMessages.HwVault.IPC;

/// <summary>
/// Terminal RPC response for destructive wipe.
/// </summary>
public sealed class HwVaultIpcWipeReply
{
    public HwVaultIpcWipeReply(
        HwVaultIpcRpcContext context,
        HwVaultIpcRpcResult<bool?> result)
    {
        Context = context;
        Result = result;
    }

    public HwVaultIpcRpcContext Context { get; }

    public HwVaultIpcRpcResult<bool?> Result { get; }
}
