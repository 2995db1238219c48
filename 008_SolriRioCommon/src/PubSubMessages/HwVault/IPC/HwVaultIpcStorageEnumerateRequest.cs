/*
 * Request to enumerate records of one storage table, naming the vault, context, one-byte table id
 * and a 16-bit starting record id. StartRecordId is 0 when the caller omits it, and a null
 * hwVaultId throws ArgumentNullException.
 */
using System;
using SolriRio.Common.HwVault;

namespace SolriRio.Common.PubSubMessages.HwVault.IPC;

/// <summary>
/// Snapshot-returning RPC request intent.
/// </summary>
public sealed class HwVaultIpcStorageEnumerateRequest
{
    public HwVaultIpcStorageEnumerateRequest(
        string hwVaultId,
        HwVaultIpcRpcContext context,
        byte tableId,
        ushort startRecordId = 0)
    {
        HwVaultId = hwVaultId ?? throw new ArgumentNullException(nameof(hwVaultId));
        Context = context;
        TableId = tableId;
        StartRecordId = startRecordId;
    }

    public string HwVaultId { get; }

    public HwVaultIpcRpcContext Context { get; }

    public byte TableId { get; }

    public ushort StartRecordId { get; }
}
