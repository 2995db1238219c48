/*
 * Vault-info request holding the vault id and RPC context. Unlike most requests here, hwVaultId is
 * stored as given, null included.
 */
using SolriRio.Common.HwVault;

namespace SolriRio.Common.PubSubMessages.HwVault.IPC;

/// <summary>
/// Snapshot-returning RPC request intent.
/// </summary>
public sealed class HwVaultIpcGetVaultInfoRequest
{
    public HwVaultIpcGetVaultInfoRequest(
        string hwVaultId,
        HwVaultIpcRpcContext context)
    {
        HwVaultId = hwVaultId;
        Context = context;
    }

    public string HwVaultId { get; }

    public HwVaultIpcRpcContext Context { get; }
}
