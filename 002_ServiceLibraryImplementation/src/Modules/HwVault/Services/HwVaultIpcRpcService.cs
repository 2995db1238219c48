using SolriRio.Common.HwVault;
using SolriRio.Common.PubSubMessages.HwVault;
using SolriRio.Common.PubSubMessages.HwVault.IPC;
using SolriRio.Common.Utils;
using ZALNELIO.SDK.Client.Auth;
using ZALNELIO.SDK.Client.Auth.Trust;
using ZALNELIO.SDK.Client.Commands.Model.Device;
using ZALNELIO.SDK.Client.Commands.Model.Pin;
using ZALNELIO.SDK.Client.Commands.Model.Storage;
using ZALNELIO.SDK.Client.Device;
using ZALNELIO.SDK.Client.Exceptions;
using ZALNELIO.SDK.Client.Management;
using ZALNELIO.SDK.Client.Protocol;
using Meta.Lib.Modules.PubSub;
using Microsoft.Extensions.Logging;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ServiceLibrary.Implementation.Modules.HwVault.Services
{
    /// <summary>
    /// Answers the desktop's per-vault RPCs (the HwVaultIpc*Request types other than deliver and
    /// sync-with-server, which <see cref="HwVaultTaskDeliveryService"/> answers): each request is
    /// run against the vault connected under <c>HwVaultId</c> and answered with its *Reply under the
    /// request's context. A vault that is not connected is answered HwVaultOffline.
    /// </summary>
    internal sealed class HwVaultIpcRpcService
    {
        private static readonly HwVaultIpcFailure OfflineFailure = new(HwVaultIpcErrorCode.HwVaultOffline);
        private static readonly HwVaultIpcFailure RecordNotFoundFailure = new(HwVaultIpcErrorCode.RecordNotFound);
        private static readonly HwVaultIpcFailure InvalidArgumentFailure = new(HwVaultIpcErrorCode.InvalidArgument);

        private readonly IHwVaultManager _hwVaultManager;
        private readonly IHwVaultPinChanger _pinChanger;
        private readonly IHwVaultPostWipeUnpairer _unpairer;
        private readonly IHwVaultFirmwareUpdateService _firmwareUpdate;
        private readonly PerHwVaultAsyncGate _gate;
        private readonly IMetaPubSub _metaPubSub;
        private readonly ILogger<HwVaultIpcRpcService> _log;

        public HwVaultIpcRpcService(
            IHwVaultManager hwVaultManager,
            IHwVaultPinChanger pinChanger,
            IHwVaultPostWipeUnpairer unpairer,
            IHwVaultFirmwareUpdateService firmwareUpdate,
            PerHwVaultAsyncGate gate,
            IMetaPubSub metaPubSub,
            ILogger<HwVaultIpcRpcService> log)
        {
            _hwVaultManager = hwVaultManager ?? throw new ArgumentNullException(nameof(hwVaultManager));
            _pinChanger = pinChanger ?? throw new ArgumentNullException(nameof(pinChanger));
            _unpairer = unpairer ?? throw new ArgumentNullException(nameof(unpairer));
            _firmwareUpdate = firmwareUpdate ?? throw new ArgumentNullException(nameof(firmwareUpdate));
            _gate = gate ?? throw new ArgumentNullException(nameof(gate));
            _metaPubSub = metaPubSub ?? throw new ArgumentNullException(nameof(metaPubSub));
            _log = log ?? throw new ArgumentNullException(nameof(log));

            // Lifecycle
            Serve<HwVaultIpcInitializeRequest, HwVaultIpcInitializeReply>(r => r.HwVaultId, r => r.Context,
                async (r, d) =>
                {
                    await d.WaitInitializationAsync(CancellationToken.None);
                    return new(r.Context, HwVaultIpcRpcResult.Ok());
                },
                (c, f) => new(c, HwVaultIpcRpcResult.Err(f)));
            // Answered from the trust the identity check of the vault's connection set.
            Serve<HwVaultIpcValidateIdentityRequest, HwVaultIpcValidateIdentityReply>(r => r.HwVaultId, r => r.Context,
                (r, d) => Task.FromResult(new HwVaultIpcValidateIdentityReply(r.Context,
                    HwVaultIpcRpcResult<bool>.Ok(d.Trust == DeviceTrust.Validated))),
                (c, f) => new(c, HwVaultIpcRpcResult<bool>.Err(f)));
            Serve<HwVaultIpcGetVaultInfoRequest, HwVaultIpcGetVaultInfoReply>(r => r.HwVaultId, r => r.Context,
                (r, d) => Task.FromResult(new HwVaultIpcGetVaultInfoReply(r.Context, HwVaultIpcRpcResult<HwVaultIpcVaultInfoDto>.Ok(
                    new HwVaultIpcVaultInfoDto(d.SerialNumber ?? string.Empty, d.FirmwareVersion, d.DeviceTimeUtc)))),
                (c, f) => new(c, HwVaultIpcRpcResult<HwVaultIpcVaultInfoDto>.Err(f)));
            // Logout ends the vault's session and keeps its link; disconnect drops the link too.
            Serve<HwVaultIpcLogoutRequest, HwVaultIpcLogoutReply>(r => r.HwVaultId, r => r.Context,
                async (r, d) =>
                {
                    await _hwVaultManager.ReleaseAsync(d.WindowsDeviceId);
                    return new(r.Context, HwVaultIpcRpcResult.Ok());
                },
                (c, f) => new(c, HwVaultIpcRpcResult.Err(f)), gated: false);
            Serve<HwVaultIpcDisconnectRequest, HwVaultIpcDisconnectReply>(r => r.HwVaultId, r => r.Context,
                async (r, d) =>
                {
                    await _hwVaultManager.ReleaseAsync(d.WindowsDeviceId, drop: true);
                    return new(r.Context, HwVaultIpcRpcResult.Ok());
                },
                (c, f) => new(c, HwVaultIpcRpcResult.Err(f)), gated: false);

            // Authentication
            Serve<HwVaultIpcAuthenticatePinRequest, HwVaultIpcAuthenticatePinReply>(r => r.HwVaultId, r => r.Context,
                async (r, d) => new(r.Context, HwVaultIpcRpcResult<HwVaultIpcPinAuthOutcome>.Ok(ToIpc(await d.AuthenticateAsync(r.Pin)))),
                (c, f) => new(c, HwVaultIpcRpcResult<HwVaultIpcPinAuthOutcome>.Err(f)));
            Serve<HwVaultIpcSetPinRequest, HwVaultIpcSetPinReply>(r => r.HwVaultId, r => r.Context,
                async (r, d) =>
                {
                    await d.SetPinAsync(new SetPinRequest(r.NewPin));
                    return new(r.Context, HwVaultIpcRpcResult.Ok());
                },
                (c, f) => new(c, HwVaultIpcRpcResult.Err(f)));
            Serve<HwVaultIpcChangePinRequest, HwVaultIpcChangePinReply>(r => r.HwVaultId, r => r.Context,
                async (r, d) => new(r.Context, HwVaultIpcRpcResult<HwVaultIpcChangePinOutcomeDto>.Ok(
                    ToIpc(await _pinChanger.ChangeAsync(d, r.CurrentPin, r.NewPin, CancellationToken.None)))),
                (c, f) => new(c, HwVaultIpcRpcResult<HwVaultIpcChangePinOutcomeDto>.Err(f)));
            Serve<HwVaultIpcUnlockPukRequest, HwVaultIpcUnlockPukReply>(r => r.HwVaultId, r => r.Context,
                async (r, d) => new(r.Context, HwVaultIpcRpcResult<HwVaultIpcUnlockPukOutcomeDto>.Ok(ToIpc(await d.UnlockPukAsync(new UnlockPukRequest(r.Puk))))),
                (c, f) => new(c, HwVaultIpcRpcResult<HwVaultIpcUnlockPukOutcomeDto>.Err(f)));
            Serve<HwVaultIpcEnsureAuthenticatedRequest, HwVaultIpcEnsureAuthenticatedReply>(r => r.HwVaultId, r => r.Context,
                async (r, d) =>
                {
                    await d.EnsureAuthenticatedAsync();
                    return new(r.Context, HwVaultIpcRpcResult.Ok());
                },
                (c, f) => new(c, HwVaultIpcRpcResult.Err(f)));
            Serve<HwVaultIpcSyncTimeRequest, HwVaultIpcSyncTimeReply>(r => r.HwVaultId, r => r.Context,
                async (r, d) =>
                {
                    await d.SyncTimeAsync();
                    return new(r.Context, HwVaultIpcRpcResult.Ok());
                },
                (c, f) => new(c, HwVaultIpcRpcResult.Err(f)));

            // Storage and TOTP
            Serve<HwVaultIpcStorageWriteRequest, HwVaultIpcStorageWriteReply>(r => r.HwVaultId, r => r.Context,
                async (r, d) =>
                {
                    if (r.Data.Length > HwVaultIpcStoragePolicy.MaxInlinePayloadBytes)
                        return new(r.Context, HwVaultIpcRpcResult<HwVaultIpcStorageWriteResultDto>.Err(InvalidArgumentFailure));
                    var written = await d.StorageWriteAsync(new StorageWriteRequest(r.TableId, r.RecordId, r.Data));
                    return new(r.Context, HwVaultIpcRpcResult<HwVaultIpcStorageWriteResultDto>.Ok(new(written.RecordId, written.IsCreated)));
                },
                (c, f) => new(c, HwVaultIpcRpcResult<HwVaultIpcStorageWriteResultDto>.Err(f)));
            Serve<HwVaultIpcStorageReadRequest, HwVaultIpcStorageReadReply>(r => r.HwVaultId, r => r.Context,
                async (r, d) => new(r.Context, await d.StorageReadAsync(r.TableId, r.RecordId) is { } value
                    ? HwVaultIpcRpcResult<byte[]>.Ok(value)
                    : HwVaultIpcRpcResult<byte[]>.Err(RecordNotFoundFailure)),
                (c, f) => new(c, HwVaultIpcRpcResult<byte[]>.Err(f)));
            Serve<HwVaultIpcStorageDeleteRequest, HwVaultIpcStorageDeleteReply>(r => r.HwVaultId, r => r.Context,
                async (r, d) => new(r.Context, await d.StorageDeleteAsync(r.TableId, r.RecordId)
                    ? HwVaultIpcRpcResult.Ok()
                    : HwVaultIpcRpcResult.Err(RecordNotFoundFailure)),
                (c, f) => new(c, HwVaultIpcRpcResult.Err(f)));
            Serve<HwVaultIpcStorageEnumerateRequest, HwVaultIpcStorageEnumerateReply>(r => r.HwVaultId, r => r.Context,
                async (r, d) =>
                {
                    var page = await d.StorageEnumerateAsync(r.TableId, r.StartRecordId);
                    // A page keeps to the record and value-byte bounds; the desktop asks for the rest
                    // from after the last record id it got.
                    int valueBytes = 0;
                    return new(r.Context, HwVaultIpcRpcResult<HwVaultIpcStorageEnumerateResultDto>.Ok(
                        new(page.Records.Take(HwVaultIpcStoragePolicy.MaxEnumerateRecords)
                            .TakeWhile(x => (valueBytes += x.Value.Length) <= HwVaultIpcStoragePolicy.MaxEnumerateTotalValueBytes)
                            .Select(x => new HwVaultIpcStorageEnumeratedRecordDto(x.RecordId, x.Value)).ToList())));
                },
                (c, f) => new(c, HwVaultIpcRpcResult<HwVaultIpcStorageEnumerateResultDto>.Err(f)));
            Serve<HwVaultIpcGetStorageSessionCounterRequest, HwVaultIpcGetStorageSessionCounterReply>(r => r.HwVaultId, r => r.Context,
                async (r, d) => new(r.Context, HwVaultIpcRpcResult<ulong>.Ok(await d.GetStorageCounterAsync())),
                (c, f) => new(c, HwVaultIpcRpcResult<ulong>.Err(f)));
            Serve<HwVaultIpcGetTotpRequest, HwVaultIpcGetTotpReply>(r => r.HwVaultId, r => r.Context,
                async (r, d) => new(r.Context, HwVaultIpcRpcResult<string>.Ok(await d.GetTotpAsync(r.TableId, r.RecordId))),
                (c, f) => new(c, HwVaultIpcRpcResult<string>.Err(f)));

            // Wipe: the user confirms it at the vault; a wiped vault's Windows pairing is released,
            // and the reply carries whether that worked.
            Serve<HwVaultIpcWipeRequest, HwVaultIpcWipeReply>(r => r.HwVaultId, r => r.Context,
                async (r, d) =>
                {
                    var wipe = await _gate.RunAsync(d.WindowsDeviceId, () => d.WipeAsync(CancellationToken.None), CancellationToken.None);
                    if (!wipe.IsWiped)
                    {
                        _log.LogWarning("Wipe of {VaultId} ended {Outcome}, status 0x{Status:X2}", r.HwVaultId, wipe.Outcome, wipe.Status);
                        return new(r.Context, HwVaultIpcRpcResult<bool?>.Err(new(wipe.Outcome == WipeOutcome.NotConfirmed
                            ? HwVaultIpcErrorCode.WipeNotConfirmed : HwVaultIpcErrorCode.HwVaultInvalidState)));
                    }
                    return new(r.Context, HwVaultIpcRpcResult<bool?>.Ok(await _unpairer.UnpairAsync(d.WindowsDeviceId)));
                },
                (c, f) => new(c, HwVaultIpcRpcResult<bool?>.Err(f)), gated: false);

            // Firmware: the plan, and a start that is answered once the update runs; the update
            // reports its course in the HwVaultFirmwareUpdate* messages.
            Serve<HwVaultIpcGetFirmwareUpdateTransportRequest, HwVaultIpcGetFirmwareUpdateTransportReply>(r => r.HwVaultId, r => r.Context,
                async (r, d) => new(r.Context, HwVaultIpcRpcResult<HwVaultFirmwareUpdatePlan>.Ok(await _firmwareUpdate.PlanAsync(r.HwVaultId))),
                (c, f) => new(c, HwVaultIpcRpcResult<HwVaultFirmwareUpdatePlan>.Err(f)), gated: false);
            Serve<HwVaultIpcStartFirmwareUpdateRequest, HwVaultIpcStartFirmwareUpdateReply>(r => r.HwVaultId, r => r.Context,
                (r, d) =>
                {
                    _ = RunFirmwareUpdateAsync(r.HwVaultId, r.FirmwareId, r.ExpectedVersion);
                    return Task.FromResult(new HwVaultIpcStartFirmwareUpdateReply(r.Context, HwVaultIpcRpcResult.Ok()));
                },
                (c, f) => new(c, HwVaultIpcRpcResult.Err(f)), gated: false);
        }

        /// <summary>
        /// Subscribes one request type: finds the connected vault, runs <paramref name="run"/> on
        /// it (one device command per vault at a time when <paramref name="gated"/>) and publishes
        /// its reply; an offline vault or a failed command is answered through <paramref name="failed"/>.
        /// </summary>
        private void Serve<TRequest, TReply>(
            Func<TRequest, string> vaultIdOf,
            Func<TRequest, HwVaultIpcRpcContext> contextOf,
            Func<TRequest, IHwVaultDevice, Task<TReply>> run,
            Func<HwVaultIpcRpcContext, HwVaultIpcFailure, TReply> failed,
            bool gated = true)
        {
            _metaPubSub.Subscribe(MetaPubSubUtils.GetSafeHandler<TRequest>(async request =>
            {
                var vaultId = vaultIdOf(request);
                var device = vaultId is null ? null : _hwVaultManager.TryGetConnectedDevice(vaultId);
                TReply reply;
                if (device is null)
                {
                    reply = failed(contextOf(request), OfflineFailure);
                }
                else
                {
                    try
                    {
                        reply = gated
                            ? await _gate.RunAsync(device.WindowsDeviceId, () => run(request, device), CancellationToken.None)
                            : await run(request, device);
                    }
                    catch (Exception ex)
                    {
                        _log.LogWarning(ex, "{Request} failed for {VaultId}", typeof(TRequest).Name, vaultId);
                        reply = failed(contextOf(request), ToFailure(ex));
                    }
                }
                await _metaPubSub.SafePublish(reply, _log);
            }, _log));
        }

        private static HwVaultIpcFailure ToFailure(Exception ex) => ex switch
        {
            HwVaultSessionExpiredException => new(HwVaultIpcErrorCode.NotAuthenticated),
            HwVaultCommandException { AuthReason: Hk5AuthErrorReason.NotAuthenticated } => new(HwVaultIpcErrorCode.NotAuthenticated),
            HwVaultCommandException { AuthReason: Hk5AuthErrorReason.PinChangeRequired } => new(HwVaultIpcErrorCode.PinChangeRequired),
            HwVaultCommandException { AuthReason: not null } => new(HwVaultIpcErrorCode.UntrustedHwVault),
            HwVaultCommandException => new(HwVaultIpcErrorCode.HwVaultInvalidState, ex.Message),
            ArgumentException => new(HwVaultIpcErrorCode.InvalidArgument),
            TimeoutException => new(HwVaultIpcErrorCode.Timeout),
            _ => new(HwVaultIpcErrorCode.Unknown, ex.Message),
        };

        private static HwVaultIpcPinAuthOutcome ToIpc(AuthenticatePinResult result) => result switch
        {
            AuthenticatePinResult.Success => new(HwVaultIpcPinAuthOutcomeKind.Success, null, null),
            AuthenticatePinResult.WrongPin w => new(HwVaultIpcPinAuthOutcomeKind.WrongPin, w.RemainingBoot, w.RemainingTotal),
            AuthenticatePinResult.BootLocked b => new(HwVaultIpcPinAuthOutcomeKind.BootLocked, 0, b.RemainingTotal),
            AuthenticatePinResult.FullLocked => new(HwVaultIpcPinAuthOutcomeKind.FullLocked, 0, 0),
            AuthenticatePinResult.ChangeRequired => new(HwVaultIpcPinAuthOutcomeKind.ChangeRequired, null, null),
            _ => new(HwVaultIpcPinAuthOutcomeKind.InvalidState, null, null),
        };

        private static HwVaultIpcChangePinOutcomeDto ToIpc(ChangePinResult result) => result switch
        {
            ChangePinResult.Success => new(HwVaultIpcChangePinOutcomeKind.Success, null, null),
            ChangePinResult.WrongCurrentPin w => new(HwVaultIpcChangePinOutcomeKind.WrongCurrentPin, w.RemainingBoot, w.RemainingTotal),
            ChangePinResult.NewPinRejected => new(HwVaultIpcChangePinOutcomeKind.NewPinRejected, null, null),
            ChangePinResult.BootLocked b => new(HwVaultIpcChangePinOutcomeKind.BootLocked, 0, b.RemainingTotal),
            ChangePinResult.FullLocked => new(HwVaultIpcChangePinOutcomeKind.FullLocked, 0, 0),
            _ => new(HwVaultIpcChangePinOutcomeKind.Failed, null, null),
        };

        /// <summary>The device's status byte goes with every failure.</summary>
        private static HwVaultIpcUnlockPukOutcomeDto ToIpc(UnlockPukReply reply) => new(reply.Error switch
        {
            UnlockPukErrorKind.None => HwVaultIpcUnlockPukOutcomeKind.Success,
            UnlockPukErrorKind.PukNotSet => HwVaultIpcUnlockPukOutcomeKind.PukNotSet,
            UnlockPukErrorKind.PukInvalid => HwVaultIpcUnlockPukOutcomeKind.PukInvalid,
            UnlockPukErrorKind.PukBlocked => HwVaultIpcUnlockPukOutcomeKind.PukBlocked,
            UnlockPukErrorKind.NotFullLocked => HwVaultIpcUnlockPukOutcomeKind.NotFullLocked,
            _ => HwVaultIpcUnlockPukOutcomeKind.Error,
        }, reply.Error == UnlockPukErrorKind.None ? null : reply.Status);

        /// <summary>
        /// Runs the update and reports it to the desktop: started (with the transport, again on a
        /// fall-back), progress, installing, and the completed outcome.
        /// </summary>
        private async Task RunFirmwareUpdateAsync(string hwVaultId, string firmwareId, string? expectedVersion)
        {
            HwVaultFirmwareUpdateResult result;
            try
            {
                result = await _firmwareUpdate.UpdateAsync(hwVaultId, firmwareId, expectedVersion,
                    new Progress<HwVaultFirmwareUpdateTransport>(t => _ = _metaPubSub.SafePublish(new HwVaultFirmwareUpdateStartedMessage(hwVaultId, t), _log)),
                    new Progress<double>(p => _ = _metaPubSub.SafePublish(new HwVaultFirmwareUpdateProgressMessage(hwVaultId, p), _log)),
                    () => _ = _metaPubSub.SafePublish(new HwVaultFirmwareUpdateInstallingMessage(hwVaultId), _log));
            }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "Firmware update of {VaultId} failed", hwVaultId);
                result = HwVaultFirmwareUpdateResult.Fail(HwVaultFirmwareUpdateOutcome.Failed, ex.Message);
            }
            await _metaPubSub.SafePublish(new HwVaultFirmwareUpdateCompletedMessage(hwVaultId, result.Outcome, result.RunningVersion, result.Message), _log);
        }
    }
}
