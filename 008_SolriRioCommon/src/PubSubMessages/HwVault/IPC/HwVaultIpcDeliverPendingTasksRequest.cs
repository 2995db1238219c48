using System;
using SolriRio.Common.HwVault;

namespace SolriRio.Common.PubSubMessages.HwVault.IPC;

/// <summary>
/// Connectivity-only edge action that asks Service to resume async HW Vault background work.
/// </summary>
public sealed class HwVaultIpcDeliverPendingTasksRequest
{
    public HwVaultIpcDeliverPendingTasksRequest(
        string hwVaultId,
        HwVaultIpcRpcContext context)
    {
        // A null id fails here at construction, so no request can exist without a target vault
        // string.
        HwVaultId = hwVaultId ?? throw new ArgumentNullException(nameof(hwVaultId));
        Context = context;
    }

    public string HwVaultId { get; }

    public HwVaultIpcRpcContext Context { get; }
}
