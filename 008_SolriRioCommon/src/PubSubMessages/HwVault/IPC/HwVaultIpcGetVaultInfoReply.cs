/*
 * Reply pairing a vault-info call's RPC context with a result whose payload is
 * HwVaultIpcVaultInfoDto. Both are stored unchanged and read-only.
 */
using SolriRio.Common.HwVault;

namespace SolriRio.Common.PubSubMessages.HwVault.IPC;

/// <summary>
/// Terminal RPC response for vault metadata.
/// </summary>
public sealed class HwVaultIpcGetVaultInfoReply
{
    public HwVaultIpcGetVaultInfoReply(
        HwVaultIpcRpcContext context,
        HwVaultIpcRpcResult<HwVaultIpcVaultInfoDto> result)
    {
        Context = context;
        Result = result;
    }

    public HwVaultIpcRpcContext Context { get; }

    public HwVaultIpcRpcResult<HwVaultIpcVaultInfoDto> Result { get; }
}
