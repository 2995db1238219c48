/*
 * Reply pairing an initialize call's RPC context with its payload-free result. Both are stored as
 * given and exposed read-only.
 */
using SolriRio.Common.HwVault;

namespace SolriRio.Common.PubSubMessages.HwVault.IPC;

/// <summary>
/// Terminal RPC response for initialize.
/// </summary>
public sealed class HwVaultIpcInitializeReply
{
    public HwVaultIpcInitializeReply(
        HwVaultIpcRpcContext context,
        HwVaultIpcRpcResult result)
    {
        Context = context;
        Result = result;
    }

    public HwVaultIpcRpcContext Context { get; }

    public HwVaultIpcRpcResult Result { get; }
}
