/*
 * Reply pairing a storage-write call's RPC context with a result whose payload is
 * HwVaultIpcStorageWriteResultDto. Both are stored as given and exposed read-only.
 */
using SolriRio.Common.HwVault;

namespace SolriRio.Common.PubSubMessages.HwVault.IPC;

/// <summary>
/// Terminal RPC response for storage writes.
/// </summary>
public sealed class HwVaultIpcStorageWriteReply
{
    public HwVaultIpcStorageWriteReply(
        HwVaultIpcRpcContext context,
        HwVaultIpcRpcResult<HwVaultIpcStorageWriteResultDto> result)
    {
        Context = context;
        Result = result;
    }

    public HwVaultIpcRpcContext Context { get; }

    public HwVaultIpcRpcResult<HwVaultIpcStorageWriteResultDto> Result { get; }
}
