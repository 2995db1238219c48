/*
 * Keeps a per-serial store of server tasks for hardware vaults and runs them on a connected vault,
 * with a per-serial semaphore letting only one delivery work on a given vault at a time.
 * FetchAndStoreAsync replaces the stored batch with a fresh server fetch, while
 * DeliverPendingTasksAsync and DeliverPendingProfileAsync run stored tasks through the execution
 * processor under that gate and prune whatever it reports as executed. Two pub/sub requests
 * subscribed in the constructor reach the same paths: a deliver request runs the stored batch, and
 * a sync request fetches and delivers within a single gate hold. Both handlers publish a reply
 * first and may then end the vault's connection. The query methods only read the store.
 */
using SolriRio.Common.Enums;
using SolriRio.Common.HwVault;
using SolriRio.Common.PubSubMessages.HwVault;
using SolriRio.Common.PubSubMessages.HwVault.IPC;
using SolriRio.Common.Utils;
using ZALNELIO.SDK.Client.Device;
using ZALNELIO.SDK.Client.Management;
using Meta.Lib.Modules.PubSub;
using Microsoft.Extensions.Logging;
using ServiceLibrary.Implementation.ServerCommunication;
using ServiceLibrary.Implementation.ServerCommunication.Authentication;
using ServiceLibrary.Implementation.ServerCommunication.Failures;
using ServiceLibrary.Implementation.ServerCommunication.Models;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ServiceLibrary.Implementation.Modules.HwVault.Services
{
    /// <summary>
    /// <see cref="IHwVaultTaskDeliveryService"/>: fetches a vault's pending tasks from the server,
    /// stores them per serial and delivers the stored tasks to the connected vault. Also answers
    /// the IPC spoke's deliver and sync-with-server requests.
    /// </summary>
    internal sealed class HwVaultTaskDeliveryService : IHwVaultTaskDeliveryService
    {
        /// <summary>
        /// Shared failure values used as the error of an IPC reply when the vault is not connected
        /// here, or when its status was rejected on this connection.
        /// </summary>
        private static readonly HwVaultIpcFailure OfflineFailure = new(HwVaultIpcErrorCode.HwVaultOffline);
        private static readonly HwVaultIpcFailure UntrustedFailure = new(HwVaultIpcErrorCode.UntrustedHwVault);

        private readonly IWebApiClient _webApiClient;
        private readonly IAuthTokenProvider _tokenProvider;
        private readonly IServerAddressProvider _serverAddress;
        private readonly IHwVaultManager _hwVaultManager;
        private readonly IHwVaultTaskExecutionProcessor _executionProcessor;
        private readonly IHwVaultServerWipeFailureHandler _serverWipeFailure;
        private readonly IHwVaultBindingFailureHandler _bindingFailure;
        private readonly HwVaultProfilePayloadReader _profileReader;
        private readonly IMetaPubSub _metaPubSub;
        private readonly ILogger<HwVaultTaskDeliveryService> _log;

        /// <summary>Last task batch fetched per serial; executed tasks are removed from it as they run.</summary>
        private readonly ConcurrentDictionary<string, IReadOnlyList<HardwareVaultTaskResponse>> _pendingTasks = new();

        /// <summary>
        /// One delivery, per serial, at a time.
        /// </summary>
        private readonly ConcurrentDictionary<string, SemaphoreSlim> _deliveryGates = new();

        /// <summary>
        /// Every dependency is null-checked, and the two subscriptions are made here, so the IPC
        /// handlers are live as soon as the instance exists.
        /// </summary>
        public HwVaultTaskDeliveryService(
            IWebApiClient webApiClient,
            IAuthTokenProvider tokenProvider,
            IServerAddressProvider serverAddress,
            IHwVaultManager hwVaultManager,
            IHwVaultTaskExecutionProcessor executionProcessor,
            IHwVaultServerWipeFailureHandler serverWipeFailure,
            IHwVaultBindingFailureHandler bindingFailure,
            HwVaultProfilePayloadReader profileReader,
            IMetaPubSub metaPubSub,
            ILogger<HwVaultTaskDeliveryService> log)
        {
            _webApiClient = webApiClient ?? throw new ArgumentNullException(nameof(webApiClient));
            _tokenProvider = tokenProvider ?? throw new ArgumentNullException(nameof(tokenProvider));
            _serverAddress = serverAddress ?? throw new ArgumentNullException(nameof(serverAddress));
            _hwVaultManager = hwVaultManager ?? throw new ArgumentNullException(nameof(hwVaultManager));
            _executionProcessor = executionProcessor ?? throw new ArgumentNullException(nameof(executionProcessor));
            _serverWipeFailure = serverWipeFailure ?? throw new ArgumentNullException(nameof(serverWipeFailure));
            _bindingFailure = bindingFailure ?? throw new ArgumentNullException(nameof(bindingFailure));
            _profileReader = profileReader ?? throw new ArgumentNullException(nameof(profileReader));
            _metaPubSub = metaPubSub ?? throw new ArgumentNullException(nameof(metaPubSub));
            _log = log ?? throw new ArgumentNullException(nameof(log));

            // Each handler answers by publishing a reply that carries the request's Context.
            _metaPubSub.Subscribe<HwVaultIpcDeliverPendingTasksRequest>(MetaPubSubUtils.GetSafeHandler<HwVaultIpcDeliverPendingTasksRequest>(OnDeliverPendingTasksAsync, _log));
            _metaPubSub.Subscribe<HwVaultIpcSyncWithServerRequest>(MetaPubSubUtils.GetSafeHandler<HwVaultIpcSyncWithServerRequest>(OnSyncWithServerAsync, _log));
        }

        /// <inheritdoc />
        public async Task<HwVaultTaskFetchOutcome> FetchAndStoreAsync(IHwVaultDevice session, CancellationToken ct)
        {
            var serial = session.SerialNumber;
            // With no serial there is no key into the store, so the fetch fails as Unexpected and
            // the store is left untouched.
            if (string.IsNullOrWhiteSpace(serial))
            {
                _log.LogWarning("FetchAndStoreAsync: device has no serial number, skipping task fetch");
                return HwVaultTaskFetchOutcome.Failed(ServerFailure.Unexpected);
            }

            // Any batch still held from the last sync is discarded before a new one is fetched.
            _pendingTasks.TryRemove(serial, out _);

            // From here on the old batch is already gone, so a missing address, a missing token or
            // a failed fetch leaves this serial with nothing stored, and a later delivery finds
            // nothing to run.
            var serverUrl = _serverAddress.Address;
            if (string.IsNullOrWhiteSpace(serverUrl))
            {
                _log.LogWarning("FetchAndStoreAsync: no server address configured; skipping task fetch for {Serial}", serial);
                return HwVaultTaskFetchOutcome.Failed(ServerFailure.AddressIsEmpty);
            }

            string? token;
            // GetToken takes no cancellation token, and any exception it throws is mapped by
            // ServerFailureClassifier into a failed outcome instead of propagating.
            try
            {
                token = await _tokenProvider.GetToken(serverUrl);
            }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "FetchAndStoreAsync: failed to get auth token for {Serial}", serial);
                return HwVaultTaskFetchOutcome.Failed(ServerFailureClassifier.Classify(ex));
            }

            // A null or empty token counts as not authorised; no request is sent to the server.
            if (string.IsNullOrEmpty(token))
            {
                _log.LogWarning("FetchAndStoreAsync: no auth token available for {Serial}", serial);
                return HwVaultTaskFetchOutcome.Failed(ServerFailure.NotAuthorized);
            }

            try
            {
                // The fetched list replaces the whole entry. An empty list is stored as well, so
                // the serial then has an entry with a count of zero.
                var items = await _webApiClient.GetVaultTasksAsync(serverUrl, serial, token, ct);
                _pendingTasks[serial] = items;
                _log.LogInformation("FetchAndStoreAsync: stored {Count} tasks for {Serial} [{TaskTypes}]",
                    items.Count, serial,
                    string.Join(", ", items.Select(t => t.Type)));
                return HwVaultTaskFetchOutcome.Succeeded;
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                // This applies only while ct is not cancelled. Once cancellation is requested, any
                // exception from the fetch propagates to the caller instead of becoming a Failed
                // outcome.
                _log.LogWarning(ex, "FetchAndStoreAsync: failed to fetch tasks for {Serial}", serial);
                return HwVaultTaskFetchOutcome.Failed(ServerFailureClassifier.Classify(ex));
            }
        }

        /// <summary>
        /// Only the exact string "1" marks the vault as rejected; any other value, including null,
        /// lets delivery go ahead.
        /// </summary>
        private static bool IsVaultStatusRejected(IHwVaultDevice device) =>
            device.GetUserProperty(HwVaultUserProperties.VaultStatusRejected) is "1";

        /// <inheritdoc />
        public async Task<HwVaultTaskDeliveryOutcome> DeliverPendingTasksAsync(IHwVaultDevice device, CancellationToken ct)
        {
            var serial = device.SerialNumber;
            // With no serial or a rejected status, the plain Delivered outcome is returned without
            // waiting on the gate or running anything.
            if (string.IsNullOrWhiteSpace(serial))
                return HwVaultTaskDeliveryOutcome.Delivered;

            if (IsVaultStatusRejected(device))
            {
                _log.LogWarning("DeliverPendingTasks: refusing delivery for {Serial} — the server rejected this vault's status on this connection", serial);
                return HwVaultTaskDeliveryOutcome.Delivered;
            }

            // This uses the same gate as DeliverPendingProfileAsync and SyncWithServerAsync, so
            // these never overlap for one serial. ct also cancels the wait for the gate.
            return await WithDeliveryGateAsync(serial,
                () => DeliverStoredAsync(device, serial, ct), ct);
        }

        /// <inheritdoc />
        public async Task<HwVaultTaskSessionGate> DeliverPendingProfileAsync(IHwVaultDevice device, CancellationToken ct)
        {
            // Unlike DeliverPendingTasksAsync, a null device throws here instead of failing when
            // SerialNumber is read.
            ArgumentNullException.ThrowIfNull(device);

            var serial = device.SerialNumber;
            if (string.IsNullOrWhiteSpace(serial) || IsVaultStatusRejected(device))
                return HwVaultTaskSessionGate.Passed;

            try
            {
                // Under the gate, the stored tasks are only read. Any bind task is applied first,
                // and then every sync_profile task runs in one call; only the profile run prunes
                // the store.
                var gate = await WithDeliveryGateAsync(serial,
                    async () =>
                    {
                        // Read the stored tasks without taking them; whoever applies a profile
                        // removes it (RemoveExecuted).
                        if (!_pendingTasks.TryGetValue(serial, out var tasks))
                            return HwVaultTaskSessionGate.Passed;

                        // A pending bind profile goes first.
                        var bind = tasks.FirstOrDefault(t => t.Type == "bind");
                        if (bind is not null)
                        {
                            // A bind that returns any gate other than Passed ends the pass there,
                            // and no profile is applied.
                            var bindGate = await _executionProcessor.ApplyPendingBindProfileAsync(device, bind, ct);
                            if (bindGate is not HwVaultTaskSessionGate.Passed)
                                return bindGate;
                        }

                        var profiles = tasks.Where(t => t.Type == "sync_profile").ToList();
                        // A vault with no stored profile is completed rather than sent anything.
                        if (profiles.Count == 0)
                            return HwVaultTaskSessionGate.Passed;

                        // The processor reports which task ids ran and what gate the session now
                        // faces; only those ids are pruned.
                        var result = await _executionProcessor.ExecuteProfilesAsync(device, profiles, ct);
                        RemoveExecuted(serial, result.ExecutedTaskIds);
                        return result.SessionGate;
                    }, ct);

                // A Passed result is turned into PinChangeRequired when the device's auth state
                // asks for a PIN change; any other gate is returned unchanged. Example: the
                // profiles are applied, the gate is Passed and the auth state is
                // PinChangeRequired, so the result is PinChangeRequired.
                return gate is HwVaultTaskSessionGate.Passed
                    && device.CurrentAuth.Auth == ZALNELIO.SDK.Client.Auth.AuthState.PinChangeRequired
                        ? HwVaultTaskSessionGate.PinChangeRequired
                        : gate;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // The tasks stay pending and the next delivery pass gets a fresh attempt.
                _log.LogWarning(ex, "DeliverPendingProfile: applying the stored profile failed for {Serial}", serial);
                // Cancellation still propagates. Any other failure lets the session through as
                // Passed, and tasks that were not pruned before the throw stay stored.
                return HwVaultTaskSessionGate.Passed;
            }
        }

        /// <summary>
        /// Runs <paramref name="body"/> under the vault's delivery gate, serialised against
        /// every other delivery for the same serial.
        /// </summary>
        private async Task<T> WithDeliveryGateAsync<T>(string serial, Func<Task<T>> body, CancellationToken ct)
        {
            // GetOrAdd may run the factory more than once under a race, but only one semaphore is
            // stored, and every caller gets that one, so the gate stays single per serial.
            var gate = _deliveryGates.GetOrAdd(serial, _ => new SemaphoreSlim(1, 1));

            // The wait happens before the try, so a cancelled wait never releases a slot it did
            // not take.
            await gate.WaitAsync(ct);
            try
            {
                // SemaphoreSlim is not re-entrant, so body must not take this gate again for the
                // same serial or it would wait on itself. FetchAndStoreAsync and
                // DeliverStoredAsync take no gate, so they can run inside it.
                return await body();
            }
            finally
            {
                gate.Release();
            }
        }

        private async Task<HwVaultTaskDeliveryOutcome> DeliverStoredAsync(IHwVaultDevice device, string serial, CancellationToken ct)
        {
            // A missing or empty batch counts as delivered, with no flags set and nothing
            // published.
            if (!_pendingTasks.TryGetValue(serial, out var tasks) || tasks.Count == 0)
                return HwVaultTaskDeliveryOutcome.Delivered;

            // The stored list is executed as it stands. Pruning swaps in a new filtered list
            // rather than changing this one.
            var outcome = await ExecuteAndRemoveAsync(device, serial, tasks, ct);

            // A server wipe ends delivery at once: there is no post-bind fetch and no accounts
            // message.
            if (outcome.ServerWipe is { } wipe)
                return EndedByServerWipe(serial, wipe);

            var accountsChanged = outcome.AccountsChanged;
            var bindingIncomplete = outcome.BindingIncomplete;
            var anyExecuted = outcome.ExecutedTaskIds.Count > 0;
            var sessionGate = outcome.SessionGate;
            var rejectedTasks = outcome.RejectedTaskIds.Count;

            // After a completed, gating-free bind, fetch once more and run the tasks that
            // arrived past the bind's own batch.
            if (outcome.BindCompleted && !outcome.BindingIncomplete && sessionGate == HwVaultTaskSessionGate.Passed)
            {
                // FetchAndStoreAsync first discards the stored batch, so first-pass tasks that did
                // not run are replaced by whatever the server returns now.
                var followUp = await FetchAndExecuteAfterBindAsync(device, serial, ct);
                if (followUp.ServerWipe is { } lateWipe)
                    return EndedByServerWipe(serial, lateWipe);

                // The flags are OR-ed and the rejected counts added. Example: the first pass
                // executes 2 tasks and rejects 1, and the follow-up executes none and rejects 2,
                // so AnyExecuted stays true and RejectedTasks is 3.
                accountsChanged |= followUp.AccountsChanged;
                bindingIncomplete |= followUp.BindingIncomplete;
                anyExecuted |= followUp.ExecutedTaskIds.Count > 0;
                // The follow-up's gate replaces the earlier one; this block is entered only when
                // the earlier gate was Passed.
                sessionGate = followUp.SessionGate;
                rejectedTasks += followUp.RejectedTaskIds.Count;
            }

            // At most one accounts message is published per delivery, after both passes, keyed by
            // the device's Windows device id.
            if (accountsChanged)
            {
                _log.LogInformation("DeliverPendingTasks: accounts changed for {Serial}; publishing HwVaultAccountsChangedMessage for {HwVault}", serial, device.Id);
                await _metaPubSub.SafePublish(new HwVaultAccountsChangedMessage(device.WindowsDeviceId), _log);
            }
            else
            {
                _log.LogInformation("DeliverPendingTasks: no account change for {Serial}; not publishing reload signal", serial);
            }

            // The combined values of both passes go back to the caller; the handlers use
            // BindingIncomplete to decide whether to end the connection.
            return new HwVaultTaskDeliveryOutcome(
                BindingIncomplete: bindingIncomplete,
                AnyExecuted: anyExecuted,
                AccountsChanged: accountsChanged,
                SessionGate: sessionGate,
                RejectedTasks: rejectedTasks);
        }

        /// <summary>
        /// A delivery that ended with a server wipe: on a completed wipe the stored tasks are
        /// dropped, and the outcome is reported.
        /// </summary>
        private HwVaultTaskDeliveryOutcome EndedByServerWipe(string serial, HwVaultServerWipeOutcome wipe)
        {
            // Only a completed wipe drops the store. With any other wipe outcome, the tasks that
            // did not run stay stored.
            if (wipe == HwVaultServerWipeOutcome.Completed)
                _pendingTasks.TryRemove(serial, out _);

            // The outcome is Delivered with only ServerWipe changed.
            return HwVaultTaskDeliveryOutcome.Delivered with { ServerWipe = wipe };
        }

        /// <summary>Runs <paramref name="tasks"/> against the vault and drops the ones that ran.</summary>
        private async Task<HwVaultTaskExecutionResult> ExecuteAndRemoveAsync(
            IHwVaultDevice device, string serial, IReadOnlyList<HardwareVaultTaskResponse> tasks, CancellationToken ct)
        {
            // Whatever ran is pruned straight away, even if the caller then stops on a wipe or a
            // gate.
            var result = await _executionProcessor.ExecuteAsync(device, tasks, ct);
            RemoveExecuted(serial, result.ExecutedTaskIds);
            return result;
        }

        /// <summary>
        /// Fetches the vault's server batch again after a bind and runs it.
        /// </summary>
        private async Task<HwVaultTaskExecutionResult> FetchAndExecuteAfterBindAsync(
            IHwVaultDevice device, string serial, CancellationToken ct)
        {
            _log.LogInformation("DeliverPendingTasks: bind completed for {Serial}; fetching tasks again", serial);
            // The fetch outcome is ignored here. A failed fetch has already emptied the store, so
            // the check below finds nothing and returns Nothing.
            await FetchAndStoreAsync(device, ct);

            if (!_pendingTasks.TryGetValue(serial, out var postBind) || postBind.Count == 0)
            {
                _log.LogInformation("DeliverPendingTasks: no tasks after bind for {Serial}", serial);
                return HwVaultTaskExecutionResult.Nothing;
            }

            return await ExecuteAndRemoveAsync(device, serial, postBind, ct);
        }

        /// <summary>Removes the executed tasks from the stored batch for <paramref name="serial"/>.</summary>
        private void RemoveExecuted(string serial, IReadOnlyList<string> executedTaskIds)
        {
            // An empty list changes nothing, so no entry is created or touched.
            if (executedTaskIds.Count == 0)
                return;

            var executed = executedTaskIds.ToHashSet();
            // If the entry was removed in the meantime, for example by ClearPendingTasks or a new
            // fetch, an empty list is stored; otherwise tasks are dropped by Id. Example: stored
            // [a, b, c] with executed {a, c} leaves [b].
            _pendingTasks.AddOrUpdate(serial, _ => [],
                (_, current) => current.Where(t => !executed.Contains(t.Id)).ToList());
            // The remaining count is read after the update, so a concurrent writer can be
            // reflected in the number logged.
            _log.LogInformation("DeliverPendingTasks: removed {Executed} executed task(s) for {Serial}; {Remaining} still pending",
                executed.Count, serial, _pendingTasks.TryGetValue(serial, out var p) ? p.Count : 0);
        }

        /// <inheritdoc />
        public bool HasPendingBindTask(IHwVaultDevice device)
        {
            var serial = device.SerialNumber;
            // With no serial there can be no stored tasks, so the answer is false.
            if (string.IsNullOrWhiteSpace(serial))
            {
                return false;
            }

            return _pendingTasks.TryGetValue(serial, out var tasks)
                && tasks.Any(t => t.Type == "bind");
        }

        /// <inheritdoc />
        public HardwareVaultTaskResponse? GetPendingWipeTask(IHwVaultDevice device) =>
            FindPendingTask(device, "wipe");

        /// <inheritdoc />
        public byte? GetPendingPinMinLength(IHwVaultDevice device)
        {
            // The first stored sync_profile task is used. The result is null when there is no such
            // task or when the reader yields no payload.
            var task = FindPendingTask(device, "sync_profile");
            return task is null ? null : _profileReader.Read(task)?.PinMinLen;
        }

        /// <inheritdoc />
        public HardwareVaultProfilePayload? GetPendingBindProfile(IHwVaultDevice device)
        {
            // The first stored bind task's payload is read; null when none is stored or the reader
            // yields nothing.
            var task = FindPendingTask(device, "bind");
            return task is null ? null : _profileReader.Read(task);
        }

        /// <summary>
        /// The stored task of the given type for the device's serial, or <c>null</c>
        /// when nothing is stored.
        /// </summary>
        private HardwareVaultTaskResponse? FindPendingTask(IHwVaultDevice device, string type)
        {
            var serial = device.SerialNumber;
            if (string.IsNullOrWhiteSpace(serial))
                return null;

            // When several tasks share a type, the first in server order wins.
            return _pendingTasks.TryGetValue(serial, out var tasks)
                ? tasks.FirstOrDefault(t => t.Type == type)
                : null;
        }

        /// <inheritdoc />
        public void ClearPendingTasks(IHwVaultDevice device)
        {
            var serial = device.SerialNumber;
            if (string.IsNullOrWhiteSpace(serial))
                return;

            // This takes no delivery gate, so it can land during a delivery. A later
            // RemoveExecuted then stores an empty list under the serial.
            if (_pendingTasks.TryRemove(serial, out var removed))
            {
                _log.LogInformation("ClearPendingTasks: dropped {Count} stored task(s) for {Serial}",
                    removed.Count, serial);
            }
        }

        /// <summary>
        /// Answers the IPC spoke's sync-with-server request. The vault must be connected on this
        /// manager.
        /// </summary>
        private async Task OnSyncWithServerAsync(HwVaultIpcSyncWithServerRequest request)
        {
            var vaultId = request.HwVaultId;

            // Only a vault connected on this manager can be synced; otherwise the reply is an
            // offline error, and the connection is not ended.
            var device = _hwVaultManager.TryGetConnectedDevice(vaultId);
            if (device is null)
            {
                await _metaPubSub.SafePublish(new HwVaultIpcSyncWithServerReply(
                    request.Context, HwVaultIpcRpcResult<HwVaultIpcServerSyncResultDto>.Err(OfflineFailure)), _log);
                return;
            }

            // A rejected vault gets an untrusted error reply, with no fetch and no teardown.
            if (IsVaultStatusRejected(device))
            {
                _log.LogWarning("OnSyncWithServerAsync: refusing sync for {VaultId} — vault status rejected", vaultId);
                await _metaPubSub.SafePublish(new HwVaultIpcSyncWithServerReply(
                    request.Context, HwVaultIpcRpcResult<HwVaultIpcServerSyncResultDto>.Err(UntrustedFailure)), _log);
                return;
            }

            HwVaultServerWipeOutcome? serverWipe = null;
            var bindingIncomplete = false;
            HwVaultIpcServerSyncResultDto dto;
            var serial = device.SerialNumber;
            // A missing serial is not an RPC error: it becomes a Failed DTO inside an Ok reply.
            if (string.IsNullOrWhiteSpace(serial))
            {
                _log.LogWarning("OnSyncWithServerAsync: {VaultId} has no serial number; cannot sync", vaultId);
                dto = HwVaultIpcServerSyncResultDto.Failed(ServerFailure.Unexpected);
            }
            else
            {
                // The sync runs with CancellationToken.None, so only an exception stops it. Any
                // exception becomes Failed(Unexpected) with no wipe and no incomplete bind, so no
                // teardown follows.
                try
                {
                    (dto, serverWipe, bindingIncomplete) = await SyncWithServerAsync(device, serial, CancellationToken.None);
                }
                catch (Exception ex)
                {
                    _log.LogWarning(ex, "OnSyncWithServerAsync: unexpected error for {VaultId}", vaultId);
                    dto = HwVaultIpcServerSyncResultDto.Failed(ServerFailure.Unexpected);
                }
            }

            _log.LogInformation(
                "OnSyncWithServerAsync: sync for {VaultId} ended with outcome {Outcome}, failure {Failure}, authenticationRequired={AuthenticationRequired}, pinChangeRequired={PinChangeRequired}, rejected {RejectedTasks}",
                vaultId, dto.Outcome, dto.Failure, dto.AuthenticationRequired, dto.PinChangeRequired, dto.RejectedTasks);
            // Fetch and delivery failures travel inside an Ok reply; Err is sent only for the
            // offline and untrusted cases above.
            await _metaPubSub.SafePublish(new HwVaultIpcSyncWithServerReply(
                request.Context, HwVaultIpcRpcResult<HwVaultIpcServerSyncResultDto>.Ok(dto)), _log);

            // Any teardown of the connection happens only after the reply has been published.
            await EndConnectionAfterDeliveryAsync(vaultId, serverWipe, bindingIncomplete);
        }

        /// <summary>
        /// One sync against the server, ending as the outcome DTO.
        /// </summary>
        private async Task<(HwVaultIpcServerSyncResultDto, HwVaultServerWipeOutcome? ServerWipe, bool BindingIncomplete)> SyncWithServerAsync(
            IHwVaultDevice device, string serial, CancellationToken ct)
        {
            // One active sync per vault — shared with the connect-time pass.
            return await WithDeliveryGateAsync<(HwVaultIpcServerSyncResultDto, HwVaultServerWipeOutcome?, bool)>(serial, async () =>
            {
                // Fetch and delivery share one hold of the gate, so no other delivery for this
                // serial can run between them.
                var fetch = await FetchAndStoreAsync(device, ct);
                if (fetch.Failure is { } fetchFailure)
                    return (HwVaultIpcServerSyncResultDto.Failed(fetchFailure), null, false);

                // DeliverStoredAsync is called directly because the gate is already held;
                // DeliverPendingTasksAsync would wait on it again. The rejected check was already
                // made by the caller.
                var delivery = await DeliverStoredAsync(device, serial, ct);
                // A wipe reports VaultWiped when completed and WipeNotCompleted otherwise, and
                // always clears BindingIncomplete.
                if (delivery.ServerWipe is { } serverWipe)
                    return (HwVaultIpcServerSyncResultDto.Succeeded(
                            serverWipe == HwVaultServerWipeOutcome.Completed
                                ? HwVaultServerSyncOutcome.VaultWiped
                                : HwVaultServerSyncOutcome.WipeNotCompleted,
                            delivery.RejectedTasks),
                        serverWipe, false);

                // Gates other than the named ones, including Passed, fall through to a success
                // outcome; AccountsUpdated outranks DataUpdated, which outranks UpToDate.
                return delivery.SessionGate switch
                {
                    HwVaultTaskSessionGate.AuthenticationRequired =>
                        (HwVaultIpcServerSyncResultDto.NeedsAuthentication(), null, delivery.BindingIncomplete),
                    HwVaultTaskSessionGate.PinChangeRequired =>
                        (HwVaultIpcServerSyncResultDto.NeedsPinChange(), null, delivery.BindingIncomplete),
                    HwVaultTaskSessionGate.Failed =>
                        (HwVaultIpcServerSyncResultDto.Failed(ServerFailure.Unexpected), null, delivery.BindingIncomplete),
                    _ => (HwVaultIpcServerSyncResultDto.Succeeded(
                            delivery.AccountsChanged ? HwVaultServerSyncOutcome.AccountsUpdated :
                            delivery.AnyExecuted ? HwVaultServerSyncOutcome.DataUpdated :
                            HwVaultServerSyncOutcome.UpToDate,
                            delivery.RejectedTasks), null, delivery.BindingIncomplete)
                };
            }, ct);
        }

        /// <summary>Answers a spoke's "deliver these vault's stored tasks" request.</summary>
        private async Task OnDeliverPendingTasksAsync(HwVaultIpcDeliverPendingTasksRequest request)
        {
            var vaultId = request.HwVaultId;

            // A vault not connected on this manager gets an offline error, and the connection is
            // not ended.
            var device = _hwVaultManager.TryGetConnectedDevice(vaultId);
            if (device is null)
            {
                await _metaPubSub.SafePublish(new HwVaultIpcDeliverPendingTasksReply(
                    request.Context, HwVaultIpcRpcResult.Err(OfflineFailure)), _log);
                return;
            }

            // A rejected vault gets an untrusted error reply; DeliverPendingTasksAsync would also
            // refuse, but then the requester would get an Ok reply.
            if (IsVaultStatusRejected(device))
            {
                _log.LogWarning("OnDeliverPendingTasksAsync: refusing delivery for {VaultId} — vault status rejected", vaultId);
                await _metaPubSub.SafePublish(new HwVaultIpcDeliverPendingTasksReply(
                    request.Context, HwVaultIpcRpcResult.Err(UntrustedFailure)), _log);
                return;
            }

            // If delivery throws, this default carries into teardown.
            var delivery = HwVaultTaskDeliveryOutcome.Delivered;
            try
            {
                // This takes the gate, so the request waits behind any connect-time or sync pass
                // for the same serial.
                delivery = await DeliverPendingTasksAsync(device, CancellationToken.None);
            }
            catch (Exception ex)
            {
                // Some tasks may still have executed before the failure.
                _log.LogWarning(ex, "OnDeliverPendingTasksAsync: unexpected error for {VaultId}", vaultId);
            }

            // The reply is Ok even when delivery threw, so the requester cannot tell a failure
            // from success.
            await _metaPubSub.SafePublish(new HwVaultIpcDeliverPendingTasksReply(
                request.Context, HwVaultIpcRpcResult.Ok()), _log);

            // The connection is ended only after the reply has been published.
            await EndConnectionAfterDeliveryAsync(vaultId, delivery.ServerWipe, delivery.BindingIncomplete);
        }

        /// <summary>
        /// A server wipe and an incomplete bind both end the vault's connection; the wipe
        /// handler takes precedence.
        /// </summary>
        private Task EndConnectionAfterDeliveryAsync(
            string vaultId, HwVaultServerWipeOutcome? serverWipe, bool bindingIncomplete)
        {
            // A completed wipe does not end the connection here and falls through to the bind
            // check. A wipe that did not complete goes to the wipe handler and skips that check.
            if (serverWipe is { } outcome && outcome != HwVaultServerWipeOutcome.Completed)
            {
                return _serverWipeFailure.EndConnectionAsync(vaultId, outcome);
            }

            if (bindingIncomplete)
            {
                // An incomplete bind ends the connection with the BindNotCompleted reason.
                return _bindingFailure.EndConnectionAsync(vaultId, HwVaultBindingFailureReason.BindNotCompleted);
            }

            // With no wipe failure and no incomplete bind, the connection is left open.
            return Task.CompletedTask;
        }
    }
}
