/*
 * Exposes one vault's RPC verbs as async methods, each forwarding to the shared pending-operations
 * object along with the vault id fixed at construction. Apart from null checks on string and array
 * arguments and a size cap on storage writes, the client adds no logic. Results, errors and
 * cancellation come back as the pending-operations call produces them. Many clients can share one
 * pending-operations instance, so each call is routed only by the id passed through.
 */
using SolriRio.Common.HwVault;

namespace SolriRio.Core.Modules.HwVault;

/// <summary>
/// Verb-rich, Desktop-only RPC consumer bound to a single <c>hw_vault_id</c>.
/// </summary>
public sealed class HwVaultSessionClient : IHwVaultSessionClient
{
    /// <summary>
    /// This id stays fixed for the client's lifetime, and the factory keys its cache by the same
    /// id.
    /// </summary>
    private readonly string _hwVaultId;
    private readonly HwVaultIpcRpcPendingOperations _pendingOperations;

    public HwVaultSessionClient(string hwVaultId, HwVaultIpcRpcPendingOperations pendingOps)
    {
        // A null id or operations object throws here, so the verbs can forward without checking
        // them again.
        _hwVaultId = hwVaultId ?? throw new ArgumentNullException(nameof(hwVaultId));
        _pendingOperations = pendingOps ?? throw new ArgumentNullException(nameof(pendingOps));
    }

    public string HwVaultId => _hwVaultId;

    /// <summary>
    /// Like the other pass-through verbs, this returns the pending-operations task itself without
    /// awaiting it.
    /// </summary>
    public Task<HwVaultIpcRpcResult> InitializeAsync(CancellationToken cancellationToken = default)
        => _pendingOperations.ExecuteInitializeAsync(_hwVaultId, cancellationToken);

    public Task<HwVaultIpcRpcResult<bool>> ValidateIdentityAsync(CancellationToken cancellationToken = default)
        => _pendingOperations.ExecuteValidateIdentityAsync(_hwVaultId, cancellationToken);

    public Task<HwVaultIpcRpcResult<HwVaultIpcPinAuthOutcome>> AuthenticatePinAsync(string pin, CancellationToken cancellationToken = default)
    {
        // A null pin throws ArgumentNullException synchronously instead of returning a faulted
        // task; an empty pin is forwarded as is.
        ArgumentNullException.ThrowIfNull(pin);
        return _pendingOperations.ExecuteAuthenticatePinAsync(_hwVaultId, pin, cancellationToken);
    }

    public Task<HwVaultIpcRpcResult<HwVaultIpcVaultInfoDto>> GetVaultInfoAsync(CancellationToken cancellationToken = default)
        => _pendingOperations.ExecuteGetVaultInfoAsync(_hwVaultId, cancellationToken);

    /// <summary>
    /// Table ids fit in a byte (0-255) and record ids in a ushort (0-65535) across the storage and
    /// TOTP calls. Null data is rejected and data over the record cap is answered InvalidArgument
    /// without a call; an empty array is forwarded.
    /// </summary>
    public Task<HwVaultIpcRpcResult<HwVaultIpcStorageWriteResultDto>> StorageWriteAsync(byte tableId, ushort recordId, byte[] data, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(data);
        // The rejection comes back as a completed task holding an error result, not as an
        // exception, so callers handle an oversized payload the same way as a remote
        // InvalidArgument.
        if (data.Length > HwVaultIpcStoragePolicy.MaxInlinePayloadBytes)
            return Task.FromResult(HwVaultIpcRpcResult<HwVaultIpcStorageWriteResultDto>.Err(new HwVaultIpcFailure(HwVaultIpcErrorCode.InvalidArgument)));
        return _pendingOperations.ExecuteStorageWriteAsync(_hwVaultId, tableId, recordId, data, cancellationToken);
    }

    public Task<HwVaultIpcRpcResult<byte[]>> StorageReadAsync(byte tableId, ushort recordId, CancellationToken cancellationToken = default)
        => _pendingOperations.ExecuteStorageReadAsync(_hwVaultId, tableId, recordId, cancellationToken);

    public Task<HwVaultIpcRpcResult> StorageDeleteAsync(byte tableId, ushort recordId, CancellationToken cancellationToken = default)
        => _pendingOperations.ExecuteStorageDeleteAsync(_hwVaultId, tableId, recordId, cancellationToken);

    /// <summary>
    /// startRecordId is forwarded unchanged, and the client keeps no cursor between calls.
    /// </summary>
    public Task<HwVaultIpcRpcResult<HwVaultIpcStorageEnumerateResultDto>> StorageEnumerateAsync(byte tableId, ushort startRecordId, CancellationToken cancellationToken = default)
        => _pendingOperations.ExecuteStorageEnumerateAsync(_hwVaultId, tableId, startRecordId, cancellationToken);

    /// <summary>
    /// The counter is returned as reported each time, and the client does not cache it.
    /// </summary>
    public Task<HwVaultIpcRpcResult<ulong>> GetStorageSessionCounterAsync(CancellationToken cancellationToken = default)
        => _pendingOperations.ExecuteGetStorageSessionCounterAsync(_hwVaultId, cancellationToken);

    public Task<HwVaultIpcRpcResult<string>> GetTotpAsync(byte tableId, ushort recordId, CancellationToken cancellationToken = default)
        => _pendingOperations.ExecuteGetTotpAsync(_hwVaultId, tableId, recordId, cancellationToken);

    /// <summary>
    /// The value is a nullable bool, so a successful result can hold null as well as true or false,
    /// and callers must handle all three.
    /// </summary>
    public Task<HwVaultIpcRpcResult<bool?>> WipeAsync(CancellationToken cancellationToken = default)
        => _pendingOperations.ExecuteWipeAsync(_hwVaultId, cancellationToken);

    public Task<HwVaultIpcRpcResult> SetPinAsync(string newPin, CancellationToken cancellationToken = default)
    {
        // newPin must be non-null, but no length or format rule is applied here.
        ArgumentNullException.ThrowIfNull(newPin);
        return _pendingOperations.ExecuteSetPinAsync(_hwVaultId, newPin, cancellationToken);
    }

    public Task<HwVaultIpcRpcResult<HwVaultIpcUnlockPukOutcomeDto>> UnlockPukAsync(string puk, CancellationToken cancellationToken = default)
    {
        // puk is only null-checked before forwarding.
        ArgumentNullException.ThrowIfNull(puk);
        return _pendingOperations.ExecuteUnlockPukAsync(_hwVaultId, puk, cancellationToken);
    }

    public Task<HwVaultIpcRpcResult<HwVaultIpcChangePinOutcomeDto>> ChangePinAsync(string currentPin, string newPin, CancellationToken cancellationToken = default)
    {
        // The pins are checked in order, so a null currentPin is reported before a null newPin.
        ArgumentNullException.ThrowIfNull(currentPin);
        ArgumentNullException.ThrowIfNull(newPin);
        return _pendingOperations.ExecuteChangePinAsync(_hwVaultId, currentPin, newPin, cancellationToken);
    }

    public Task<HwVaultIpcRpcResult> LogoutAsync(CancellationToken cancellationToken = default)
        => _pendingOperations.ExecuteLogoutAsync(_hwVaultId, cancellationToken);

    /// <summary>
    /// Disconnecting does not remove this client from the factory cache, which changes only when
    /// the registry snapshot changes.
    /// </summary>
    public Task<HwVaultIpcRpcResult> DisconnectAsync(CancellationToken cancellationToken = default)
        => _pendingOperations.ExecuteDisconnectAsync(_hwVaultId, cancellationToken);

    /// <summary>
    /// The client keeps no session state, so whether authentication is needed is left entirely to
    /// the forwarded call.
    /// </summary>
    public Task<HwVaultIpcRpcResult> EnsureAuthenticatedAsync(CancellationToken cancellationToken = default)
        => _pendingOperations.ExecuteEnsureAuthenticatedAsync(_hwVaultId, cancellationToken);

    public Task<HwVaultIpcRpcResult> SyncTimeAsync(CancellationToken cancellationToken = default)
        => _pendingOperations.ExecuteSyncTimeAsync(_hwVaultId, cancellationToken);

    public Task<HwVaultIpcRpcResult> DeliverPendingTasksAsync(CancellationToken cancellationToken = default)
        => _pendingOperations.ExecuteDeliverPendingTasksAsync(_hwVaultId, cancellationToken);

    public Task<HwVaultIpcRpcResult<HwVaultIpcServerSyncResultDto>> SyncWithServerAsync(CancellationToken cancellationToken = default)
        => _pendingOperations.ExecuteSyncWithServerAsync(_hwVaultId, cancellationToken);

    public Task<HwVaultIpcRpcResult> StartFirmwareUpdateAsync(string firmwareId, string expectedVersion, CancellationToken cancellationToken = default)
    {
        // Only firmwareId is null-checked; expectedVersion is forwarded even when it is null.
        ArgumentNullException.ThrowIfNull(firmwareId);
        return _pendingOperations.ExecuteStartFirmwareUpdateAsync(_hwVaultId, firmwareId, expectedVersion, cancellationToken);
    }

    public Task<HwVaultIpcRpcResult<HwVaultFirmwareUpdatePlan>> GetFirmwareUpdatePlanAsync(CancellationToken cancellationToken = default)
        => _pendingOperations.ExecuteGetFirmwareUpdatePlanAsync(_hwVaultId, cancellationToken);
}
