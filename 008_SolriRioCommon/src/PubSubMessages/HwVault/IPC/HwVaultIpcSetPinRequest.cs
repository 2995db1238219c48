using System;
using SolriRio.Common.HwVault;

namespace SolriRio.Common.PubSubMessages.HwVault.IPC;

/// <summary>
/// Snapshot-returning RPC request intent for changing the current HW Vault PIN.
/// </summary>
public sealed class HwVaultIpcSetPinRequest
{
    public HwVaultIpcSetPinRequest(string hwVaultId, HwVaultIpcRpcContext context, string newPin)
    {
        HwVaultId = hwVaultId ?? throw new ArgumentNullException(nameof(hwVaultId));
        Context = context;
        // The new PIN must be non-null, but its length and content are not checked; an empty
        // string passes.
        NewPin = newPin ?? throw new ArgumentNullException(nameof(newPin));
    }

    public string HwVaultId { get; }

    public HwVaultIpcRpcContext Context { get; }

    public string NewPin { get; }
}
