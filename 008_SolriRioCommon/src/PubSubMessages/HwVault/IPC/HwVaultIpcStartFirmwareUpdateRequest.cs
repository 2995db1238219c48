/*
 * Firmware update start request carrying the vault id, a firmware id, an optional expected version
 * and the RPC context. Arguments are checked in order, so a null hwVaultId is reported before a
 * null firmwareId.
 */
using System;
using SolriRio.Common.HwVault;

namespace SolriRio.Common.PubSubMessages.HwVault.IPC;

/// <summary>
/// Snapshot-returning RPC request intent for transport-owned firmware update startup.
/// </summary>
public sealed class HwVaultIpcStartFirmwareUpdateRequest
{
    public HwVaultIpcStartFirmwareUpdateRequest(
        string hwVaultId,
        string firmwareId,
        string? expectedVersion,
        HwVaultIpcRpcContext context)
    {
        HwVaultId = hwVaultId ?? throw new ArgumentNullException(nameof(hwVaultId));
        FirmwareId = firmwareId ?? throw new ArgumentNullException(nameof(firmwareId));
        // Only the expected version may be null; it is stored with no check or default.
        ExpectedVersion = expectedVersion;
        Context = context;
    }

    public string HwVaultId { get; }

    public string FirmwareId { get; }

    public string? ExpectedVersion { get; }

    public HwVaultIpcRpcContext Context { get; }
}
