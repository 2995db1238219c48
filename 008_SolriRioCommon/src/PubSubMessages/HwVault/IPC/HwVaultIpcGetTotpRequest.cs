using System;
using SolriRio.Common.HwVault;

namespace SolriRio.Common.PubSubMessages.HwVault.IPC;

/// <summary>
/// Snapshot-returning RPC request intent for generating a storage-backed TOTP code.
/// </summary>
public sealed class HwVaultIpcGetTotpRequest
{
    /// <summary>
    /// Initializes a TOTP code request.
    /// </summary>
    public HwVaultIpcGetTotpRequest(string hwVaultId, HwVaultIpcRpcContext context, byte tableId, ushort recordId)
    {
        HwVaultId = hwVaultId ?? throw new ArgumentNullException(nameof(hwVaultId));
        Context = context;
        // TableId (0 to 255) and RecordId (0 to 65535) select the stored record the code comes
        // from; neither is range-checked.
        TableId = tableId;
        RecordId = recordId;
    }

    public string HwVaultId { get; }

    public HwVaultIpcRpcContext Context { get; }

    public byte TableId { get; }

    public ushort RecordId { get; }
}
