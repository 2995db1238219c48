/*
 * Identity-validation request holding the vault id and RPC context. The hwVaultId is stored
 * without a null check, so null passes through.
 */
using SolriRio.Common.HwVault;

namespace SolriRio.Common.PubSubMessages.HwVault.IPC;

/// <summary>
/// Snapshot-returning RPC request intent.
/// </summary>
public sealed class HwVaultIpcValidateIdentityRequest
{
    public HwVaultIpcValidateIdentityRequest(
        string hwVaultId,
        HwVaultIpcRpcContext context)
    {
        HwVaultId = hwVaultId;
        Context = context;
    }

    public string HwVaultId { get; }

    public HwVaultIpcRpcContext Context { get; }
}
