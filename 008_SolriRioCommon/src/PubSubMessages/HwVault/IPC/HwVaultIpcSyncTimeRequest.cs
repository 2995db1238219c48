/*
 * Time-sync request naming the target vault and its RPC context. A null hwVaultId throws
 * ArgumentNullException, and the context is stored unchecked.
 */
using System;
using SolriRio.Common.HwVault;

namespace SolriRio.Common.PubSubMessages.HwVault.IPC;

/// <summary>
/// Snapshot-returning RPC request intent.
/// </summary>
public sealed class HwVaultIpcSyncTimeRequest
{
    public HwVaultIpcSyncTimeRequest(
        string hwVaultId,
        HwVaultIpcRpcContext context)
    {
        HwVaultId = hwVaultId ?? throw new ArgumentNullException(nameof(hwVaultId));
        Context = context;
    }

    public string HwVaultId { get; }

    public HwVaultIpcRpcContext Context { get; }
}
