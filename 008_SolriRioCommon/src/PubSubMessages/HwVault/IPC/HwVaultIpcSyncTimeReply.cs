/*
 * Reply pairing a time-sync call's RPC context with its payload-free result. Both are stored as
 * given and exposed read-only.
 */
using SolriRio.Common.HwVault;

namespace SolriRio.Common.PubSubMessages.HwVault.IPC;

/// <summary>
/// Terminal RPC response for sync time.
/// </summary>
public sealed class HwVaultIpcSyncTimeReply
{
    public HwVaultIpcSyncTimeReply(
        HwVaultIpcRpcContext context,
        HwVaultIpcRpcResult result)
    {
        Context = context;
        Result = result;
    }

    public HwVaultIpcRpcContext Context { get; }

    public HwVaultIpcRpcResult Result { get; }
}
