/*
 * Request to write bytes into one storage record, addressed by table id and record id. A null
 * hwVaultId or null data throws ArgumentNullException, but an empty array is accepted.
 */
using System;
using SolriRio.Common.HwVault;

namespace SolriRio.Common.PubSubMessages.HwVault.IPC;

/// <summary>
/// Snapshot-returning RPC request intent.
/// </summary>
public sealed class HwVaultIpcStorageWriteRequest
{
    public HwVaultIpcStorageWriteRequest(
        string hwVaultId,
        HwVaultIpcRpcContext context,
        byte tableId,
        ushort recordId,
        byte[] data)
    {
        HwVaultId = hwVaultId ?? throw new ArgumentNullException(nameof(hwVaultId));
        Context = context;
        TableId = tableId;
        RecordId = recordId;
        // The array reference itself is kept, so the caller's later changes to it are visible
        // through Data.
        Data = data ?? throw new ArgumentNullException(nameof(data));
    }

    public string HwVaultId { get; }

    public HwVaultIpcRpcContext Context { get; }

    public byte TableId { get; }

    public ushort RecordId { get; }

    public byte[] Data { get; }
}
