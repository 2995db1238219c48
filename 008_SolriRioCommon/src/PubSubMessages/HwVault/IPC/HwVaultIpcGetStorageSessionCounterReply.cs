using SolriRio.Common.HwVault;

namespace SolriRio.Common.PubSubMessages.HwVault.IPC;

/// <summary>
/// Terminal RPC response for storage session counter diagnostics.
/// </summary>
public sealed class HwVaultIpcGetStorageSessionCounterReply
{
    public HwVaultIpcGetStorageSessionCounterReply(
        HwVaultIpcRpcContext context,
        HwVaultIpcRpcResult<ulong> result)
    {
        // The counter is an unsigned 64-bit value, so it can never be negative in the result.
        Context = context;
        Result = result;
    }

    public HwVaultIpcRpcContext Context { get; }

    public HwVaultIpcRpcResult<ulong> Result { get; }
}
