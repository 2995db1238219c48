using System;
using SolriRio.Common.HwVault;

namespace SolriRio.Common.PubSubMessages.HwVault.IPC;

/// <summary>
/// Snapshot-returning diagnostic RPC request intent for storage session counter reads.
/// </summary>
public sealed class HwVaultIpcGetStorageSessionCounterRequest
{
    public HwVaultIpcGetStorageSessionCounterRequest(
        string hwVaultId,
        HwVaultIpcRpcContext context)
    {
        // Diagnostic read only: the request carries just the vault id and context, with no table
        // or record.
        HwVaultId = hwVaultId ?? throw new ArgumentNullException(nameof(hwVaultId));
        Context = context;
    }

    public string HwVaultId { get; }

    public HwVaultIpcRpcContext Context { get; }
}
