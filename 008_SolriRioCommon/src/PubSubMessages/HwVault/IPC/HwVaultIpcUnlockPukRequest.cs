using System;
using SolriRio.Common.HwVault;

namespace SolriRio.Common.PubSubMessages.HwVault.IPC;

/// <summary>
/// Snapshot-returning RPC request intent for unlocking HW Vault through the current-device PUK flow.
/// </summary>
public sealed class HwVaultIpcUnlockPukRequest
{
    public HwVaultIpcUnlockPukRequest(string hwVaultId, HwVaultIpcRpcContext context, string puk)
    {
        HwVaultId = hwVaultId ?? throw new ArgumentNullException(nameof(hwVaultId));
        Context = context;
        // The PUK must be non-null, but its length and format are not checked; an empty string
        // passes.
        Puk = puk ?? throw new ArgumentNullException(nameof(puk));
    }

    public string HwVaultId { get; }

    public HwVaultIpcRpcContext Context { get; }

    public string Puk { get; }
}
