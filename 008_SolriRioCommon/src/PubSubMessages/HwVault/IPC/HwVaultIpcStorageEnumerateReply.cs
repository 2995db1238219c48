/*
 * Reply pairing a storage-enumerate call's RPC context with a result whose payload is
 * HwVaultIpcStorageEnumerateResultDto. Both are stored as given and exposed read-only.
 */
using SolriRio.Common.HwVault;

namespace SolriRio.Common.PubSubMessages.HwVault.IPC;

/// <summary>
/// Terminal RPC response for storage enumeration.
/// </summary>
public sealed class HwVaultIpcStorageEnumerateReply
{
    public HwVaultIpcStorageEnumerateReply(
        HwVaultIpcRpcContext context,
        HwVaultIpcRpcResult<HwVaultIpcStorageEnumerateResultDto> result)
    {
        Context = context;
        Result = result;
    }

    public HwVaultIpcRpcContext Context { get; }

    public HwVaultIpcRpcResult<HwVaultIpcStorageEnumerateResultDto> Result { get; }
}
