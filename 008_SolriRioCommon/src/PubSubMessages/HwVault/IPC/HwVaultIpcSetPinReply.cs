/*
 * Reply pairing a PIN-change call's RPC context with its payload-free result. Both are stored as
 * given and exposed read-only.
 */
using SolriRio.Common.HwVault;

namespace SolriRio.Common.PubSubMessages.HwVault.IPC;

/// <summary>
/// Terminal RPC response for PIN change.
/// </summary>
public sealed class HwVaultIpcSetPinReply
{
    public HwVaultIpcSetPinReply(
        HwVaultIpcRpcContext context,
        HwVaultIpcRpcResult result)
    {
        Context = context;
        Result = result;
    }

    public HwVaultIpcRpcContext Context { get; }

    public HwVaultIpcRpcResult Result { get; }
}
