/*
 * Reply pairing a server-sync call's RPC context with a result whose payload is
 * HwVaultIpcServerSyncResultDto. Both are stored as given and exposed read-only.
 */
using SolriRio.Common.HwVault;

namespace SolriRio.Common.PubSubMessages.HwVault.IPC;

/// <summary>
/// Terminal RPC response for normal server sync.
/// </summary>
public sealed class HwVaultIpcSyncWithServerReply
{
    public HwVaultIpcSyncWithServerReply(
        HwVaultIpcRpcContext context,
        HwVaultIpcRpcResult<HwVaultIpcServerSyncResultDto> result)
    {
        Context = context;
        Result = result;
    }

    public HwVaultIpcRpcContext Context { get; }

    public HwVaultIpcRpcResult<HwVaultIpcServerSyncResultDto> Result { get; }
}
