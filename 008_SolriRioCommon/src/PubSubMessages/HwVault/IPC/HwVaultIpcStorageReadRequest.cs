/*
 * Request to read one storage record, addressed by a one-byte table id and a 16-bit record id. A
 * null hwVaultId throws ArgumentNullException, and the ids are stored unchecked.
 */
using System;
using SolriRio.Common.HwVault;

namespace SolriRio.Common.PubSubMessages.HwVault.IPC;

/// <summary>
/// Snapshot-returning RPC request intent.
/// </summary>
public sealed class HwVaultIpcStorageReadRequest
{
    public HwVaultIpcStorageReadRequest(
        string hwVaultId,
        HwVaultIpcRpcContext context,
        byte tableId,
        ushort recordId)
    {
        HwVaultId = hwVaultId ?? throw new ArgumentNullException(nameof(hwVaultId));
        Context = context;
        TableId = tableId;
        RecordId = recordId;
    }

    public string HwVaultId { get; }

    public HwVaultIpcRpcContext Context { get; }

    public byte TableId { get; }

    public ushort RecordId { get; }
}
