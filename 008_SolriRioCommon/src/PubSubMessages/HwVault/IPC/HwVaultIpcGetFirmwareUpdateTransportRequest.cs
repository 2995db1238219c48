using System;
using SolriRio.Common.HwVault;

namespace SolriRio.Common.PubSubMessages.HwVault.IPC;

/// <summary>
/// Snapshot-returning RPC request intent for OS-free firmware update transport planning.
/// </summary>
public sealed class HwVaultIpcGetFirmwareUpdateTransportRequest
{
    public HwVaultIpcGetFirmwareUpdateTransportRequest(
        string hwVaultId,
        HwVaultIpcRpcContext context)
    {
        // This asks only for a plan; no firmware id is sent here, unlike the start-update request.
        HwVaultId = hwVaultId ?? throw new ArgumentNullException(nameof(hwVaultId));
        Context = context;
    }

    public string HwVaultId { get; }

    public HwVaultIpcRpcContext Context { get; }
}
