using System.Threading;
using System.Threading.Tasks;
using SolriRio.Common.HwVault;

namespace SolriRio.Core.Modules.HwVault
{
    /// <summary>
    /// Named-pipe background client for one Service-managed HW Vault device.
    /// </summary>
    public interface IHwVaultSessionClient
    {
        /// <summary>
        /// Vault identifier this client serves (UDK-derived, base64url, no padding).
        /// Forms the suffix of the named-pipe path:
        /// <c>\\.\pipe\SolriRioIpcV2_HwVault_{HwVaultId}</c>.
        /// Service publishes this value inside <c>HwVaultDeviceDto.HwVaultId</c>.
        /// </summary>
        string HwVaultId { get; }

        // ----- Phase AC: Lifecycle -----
        Task<HwVaultIpcRpcResult> InitializeAsync(CancellationToken cancellationToken = default);
        /// <summary>
        /// The RPC status and the bool are separate layers, so a call can succeed while the bool
        /// reports that the identity check did not pass.
        /// </summary>
        Task<HwVaultIpcRpcResult<bool>> ValidateIdentityAsync(CancellationToken cancellationToken = default);

        // ----- Phase AC: Authentication -----
        Task<HwVaultIpcRpcResult<HwVaultIpcPinAuthOutcome>> AuthenticatePinAsync(string pin, CancellationToken cancellationToken = default);
        /// <summary>
        /// Phase AF-v2: returns the vault-info snapshot the Service cached from the last
        /// AUTHENTICATE_PIN OP_END (PinLockout + RemainingPinAttempts + CanUnlock + IsVaultEmpty).
        /// The Service is the only IPC client that talks the inner GET_VAULTINFO opcode —
        /// the device firmware enforces a strict APDU INS table, so direct IPC RPC cannot
        /// reach the underlying command. See <see cref="HwVaultIpcVaultInfoDto"/>.
        /// </summary>
        Task<HwVaultIpcRpcResult<HwVaultIpcVaultInfoDto>> GetVaultInfoAsync(CancellationToken cancellationToken = default);

        // ----- Phase AC: Storage R/W -----
        Task<HwVaultIpcRpcResult<HwVaultIpcStorageWriteResultDto>> StorageWriteAsync(byte tableId, ushort recordId, byte[] data, CancellationToken cancellationToken = default);
        /// <summary>
        /// Records are keyed by the tableId and recordId pair, the same key used by write, delete
        /// and TOTP. The record comes back as raw bytes.
        /// </summary>
        Task<HwVaultIpcRpcResult<byte[]>> StorageReadAsync(byte tableId, ushort recordId, CancellationToken cancellationToken = default);
        /// <summary>
        /// Returns no payload, so the outcome of a delete shows only in the RPC status.
        /// </summary>
        Task<HwVaultIpcRpcResult> StorageDeleteAsync(byte tableId, ushort recordId, CancellationToken cancellationToken = default);
        /// <summary>
        /// Starts from a given record id rather than always listing the whole table. What was found
        /// comes back in the result DTO.
        /// </summary>
        Task<HwVaultIpcRpcResult<HwVaultIpcStorageEnumerateResultDto>> StorageEnumerateAsync(byte tableId, ushort startRecordId, CancellationToken cancellationToken = default);

        /// <summary>
        /// Phase AF-v2: returns the storage counter of the inner session 7217 just ran on.
        /// Used by PasswordManagerService to gate its storage cache against cross-session
        /// aliasing — non-zero and identical to the caller's expected counter means the cache
        /// is safe to reuse, anything else forces a full RecordList reload.
        /// </summary>
        Task<HwVaultIpcRpcResult<ulong>> GetStorageSessionCounterAsync(CancellationToken cancellationToken = default);

        // ----- Phase AC: TOTP -----
        Task<HwVaultIpcRpcResult<string>> GetTotpAsync(byte tableId, ushort recordId, CancellationToken cancellationToken = default);

        // ----- Phase AC: Device management -----
        Task<HwVaultIpcRpcResult<bool?>> WipeAsync(CancellationToken cancellationToken = default);
        /// <summary>
        /// Unlike ChangePinAsync, this takes no current PIN. It returns only an RPC status, with no
        /// outcome object to inspect.
        /// </summary>
        Task<HwVaultIpcRpcResult> SetPinAsync(string newPin, CancellationToken cancellationToken = default);
        /// <summary>
        /// The device's answer to the PUK comes back in the outcome DTO, so the RPC status alone
        /// does not carry it.
        /// </summary>
        Task<HwVaultIpcRpcResult<HwVaultIpcUnlockPukOutcomeDto>> UnlockPukAsync(string puk, CancellationToken cancellationToken = default);
        /// <summary>
        /// Needs the current PIN as well as the new one. As with UnlockPukAsync, the device's
        /// answer is in the outcome DTO.
        /// </summary>
        Task<HwVaultIpcRpcResult<HwVaultIpcChangePinOutcomeDto>> ChangePinAsync(string currentPin, string newPin, CancellationToken cancellationToken = default);
        Task<HwVaultIpcRpcResult> LogoutAsync(CancellationToken cancellationToken = default);
        /// <summary>
        /// This is a separate call from LogoutAsync. Both return only an RPC status, with no
        /// payload.
        /// </summary>
        Task<HwVaultIpcRpcResult> DisconnectAsync(CancellationToken cancellationToken = default);

        // ----- Polish-pending §1.3(ii) + §1.3(iii): hybrid auto-auth + keep-alive heartbeat -----

        /// <summary>
        /// Hybrid auto-auth: if the 7219 session already carries a valid PIN/PUK context,
        /// returns <see cref="HwVaultIpcRpcStatus.Ok"/> without re-prompting. Otherwise bounces
        /// through the existing PIN propagation path (Phase AF) and waits for the
        /// <c>UnlockOutcomeCache</c> to surface an OP_END outcome. Operation appetizers in
        /// <c>PasswordManagerService.LoadRecordList/LoadRecord</c> /
        /// <c>AddPasswordItem</c> / <c>UpdatePasswordItem</c> / <c>RemovePasswordItem</c> /
        /// <c>LoadVaultTOTPs</c> call this before issuing the storage opcode; the post-flow
        /// retry guard in <c>DelegatedOperationExecutor</c> is the safety net behind it.
        /// </summary>
        Task<HwVaultIpcRpcResult> EnsureAuthenticatedAsync(CancellationToken cancellationToken = default);

        /// <summary>
        /// Bridges to service IPC <c>FunctionalityCode.ValvavanServiceSyncTime</c>. The PM-service
        /// appetizers call this before any operation that relies on time-dependent server checks
        /// (TOTP boundaries, audit-log timestamps, expiration policies).
        /// </summary>
        Task<HwVaultIpcRpcResult> SyncTimeAsync(CancellationToken cancellationToken = default);

        // ----- GRiD firmware update lifecycle -----

        /// <summary>
        /// Starts a server-assigned GRiD firmware package on the serving device only.
        /// Service owns README/BIN download, verification, transport and persisted state.
        /// </summary>
        Task<HwVaultIpcRpcResult> StartFirmwareUpdateAsync(string firmwareId, string expectedVersion, CancellationToken cancellationToken = default);

        /// <summary>
        /// Returns the Service-owned GRiD update plan/state for confirmation UI.
        /// </summary>
        Task<HwVaultIpcRpcResult<HwVaultFirmwareUpdatePlan>> GetFirmwareUpdatePlanAsync(CancellationToken cancellationToken = default);

        /// <summary>
        /// Delivers queued server tasks. PM TOTP retry flow calls this only from the
        /// explicit authenticated TOTP delivery action, after EnsureAuthenticatedAsync.
        /// </summary>
        Task<HwVaultIpcRpcResult> DeliverPendingTasksAsync(CancellationToken cancellationToken = default);

        /// <summary>
        /// Runs the PasswordManager cloud storage sync through the bridged server session.
        /// This intentionally uses the same service execute-op path as generic server access.
        /// </summary>
        Task<HwVaultIpcRpcResult<HwVaultIpcServerSyncResultDto>> SyncWithServerAsync(CancellationToken cancellationToken = default);
    }
}
