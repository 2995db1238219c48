/*
 * Reply pairing a storage-read call's RPC context with a result whose payload is the record's byte
 * array. Both are stored unchanged and read-only.
 */
using SolriRio.Common.HwVault;

namespace SolriRio.Common.PubSubMessages.HwVault.IPC;

/// <summary>
/// Terminal RPC response for storage reads.
/// </summary>
public sealed class HwVaultIpcStorageReadReply
{
    public HwVaultIpcStorageReadReply(
        HwVaultIpcRpcContext context,
        HwVaultIpcRpcResult<byte[]> result)
    {
        Context = context;
        Result = result;
    }

    public HwVaultIpcRpcContext Context { get; }

    public HwVaultIpcRpcResult<byte[]> Result { get; }
}
