/*
 * Reply pairing a disconnect call's RPC context with a result that has no payload. Both are stored
 * as given and exposed read-only.
 */
using SolriRio.Common.HwVault;

namespace SolriRio.Common.PubSubMessages.HwVault.IPC;

/// <summary>
/// Terminal RPC response for disconnect.
/// </summary>
public sealed class HwVaultIpcDisconnectReply
{
    public HwVaultIpcDisconnectReply(
        HwVaultIpcRpcContext context,
        HwVaultIpcRpcResult result)
    {
        Context = context;
        Result = result;
    }

    public HwVaultIpcRpcContext Context { get; }

    public HwVaultIpcRpcResult Result { get; }
}
