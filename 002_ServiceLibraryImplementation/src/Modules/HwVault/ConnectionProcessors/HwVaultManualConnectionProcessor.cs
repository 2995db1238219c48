using SolriRio.Common.Localize;
using SolriRio.Common.PubSubMessages.HwVault;
using SolriRio.Common.Settings;
using SolriRio.Common.Utils;
using SolriRio.Common.Utils.WorkstationHelper;
using ZALNELIO.SDK.Client.Exceptions;
using ZALNELIO.SDK.Client.Management;
using Meta.Lib.Modules.PubSub;
using Microsoft.Extensions.Logging;
using ServiceLibrary.Implementation.Modules.Audit;
using ServiceLibrary.Implementation.Modules.ClientUi;
using ServiceLibrary.Implementation.Modules.CredentialProvider;
using ServiceLibrary.Implementation.Modules.CredentialProvider.Messages;
using ServiceLibrary.Implementation.Modules.HwVault.Distance;
using ServiceLibrary.Implementation.Modules.HwVault.Services;
using ServiceLibrary.Implementation.Settings;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ServiceLibrary.Implementation.Modules.HwVault.ConnectionProcessors
{
    /// <summary>
    /// Handles manual connection requests for hardware vaults.
    /// The command link waits for any paired vault within proximity and
    /// unlocks with the first one seen. A request from the UI names one
    /// vault, connects it when it is not linked yet and, while the
    /// workstation unlocker is connected, waits for that vault to report
    /// itself within range before unlocking. A tap on the dongle connects
    /// the named vault and unlocks without a distance test.
    /// </summary>
    sealed class HwVaultManualConnectionProcessor : IHwVaultManualConnectionProcessor
    {
        private const int AdvertisementWaitTimeoutMs = 10000;

        readonly IHwVaultManager _hwVaultManager;
        readonly IHwVaultDistanceSource _distanceSource;
        readonly IMetaPubSub _metaPubSub;
        readonly AdvertisementIgnoreList _ignoreList;
        readonly ISettingsManager<ProximitySettings> _settingsManager;
        readonly IClientUiProxyManager _clientUi;
        readonly IWorkstationHelper _workstationHelper;
        readonly IWorkstationUnlocker _workstationUnlocker;
        readonly IHwVaultAttemptFailureReporter _failureReporter;
        readonly IHwVaultHeldFailureStore _heldFailures;
        readonly ILogger<HwVaultManualConnectionProcessor> _logger;

        IHwVaultUnlockTrigger _unlockTrigger;
        IHwVaultWorkingStatus _workingStatus;
        int _started;

        // The single trigger allowed to run. A targeted request replaces a
        // targeted trigger in flight and cancels it; any other request is
        // declined while a trigger is in flight.
        readonly object _triggerSync = new();
        InFlightTrigger _inFlight;

        /// <summary>The trigger that is allowed to run, and how to cancel it.</summary>
        sealed record InFlightTrigger(bool IsTargeted, CancellationTokenSource Cts);

        public HwVaultManualConnectionProcessor(IHwVaultManager hwVaultManager,
            IHwVaultDistanceSource distanceSource,
            IMetaPubSub metaPubSub,
            AdvertisementIgnoreList ignoreList,
            ISettingsManager<ProximitySettings> settingsManager,
            IClientUiProxyManager clientUi,
            IWorkstationHelper workstationHelper,
            IWorkstationUnlocker workstationUnlocker,
            IHwVaultAttemptFailureReporter failureReporter,
            IHwVaultHeldFailureStore heldFailures,
            ILogger<HwVaultManualConnectionProcessor> logger)
        {
            _hwVaultManager = hwVaultManager ?? throw new ArgumentNullException(nameof(hwVaultManager));
            _distanceSource = distanceSource ?? throw new ArgumentNullException(nameof(distanceSource));
            _metaPubSub = metaPubSub ?? throw new ArgumentNullException(nameof(metaPubSub));
            _ignoreList = ignoreList ?? throw new ArgumentNullException(nameof(ignoreList));
            _settingsManager = settingsManager ?? throw new ArgumentNullException(nameof(settingsManager));
            _clientUi = clientUi ?? throw new ArgumentNullException(nameof(clientUi));
            _workstationHelper = workstationHelper;
            _workstationUnlocker = workstationUnlocker ?? throw new ArgumentNullException(nameof(workstationUnlocker));
            _failureReporter = failureReporter ?? throw new ArgumentNullException(nameof(failureReporter));
            _heldFailures = heldFailures ?? throw new ArgumentNullException(nameof(heldFailures));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        public void Start(IHwVaultUnlockTrigger trigger, IHwVaultWorkingStatus workingStatus)
        {
            _unlockTrigger = trigger ?? throw new ArgumentNullException(nameof(trigger));
            _workingStatus = workingStatus ?? throw new ArgumentNullException(nameof(workingStatus));
            // The trigger and status are set before the flag, so a handler that passes the started
            // check finds both assigned.
            Interlocked.Exchange(ref _started, 1);
            _metaPubSub.Subscribe<CredentialProvider_CommandLinkPressedMessage>(
                MetaPubSubUtils.GetSafeAsyncHandler<CredentialProvider_CommandLinkPressedMessage>(OnCommandLinkPressedAsync, _logger));
            _metaPubSub.Subscribe<StartHwVaultPairedConnectionMessage>(
                MetaPubSubUtils.GetSafeAsyncHandler<StartHwVaultPairedConnectionMessage>(OnStartPairedConnectionAsync, _logger));
        }

        public void Stop()
        {
            Interlocked.Exchange(ref _started, 0);
        }

        private async Task OnCommandLinkPressedAsync(CredentialProvider_CommandLinkPressedMessage message)
        {
            // Stop only clears this flag; the subscriptions stay, and every handler returns early
            // while it is zero.
            if (Interlocked.CompareExchange(ref _started, 0, 0) == 0) return;

            _logger.LogInformation("Manual connection triggered via command link.");
            await RunTriggerAsync(deviceId: null, waitTimeoutMs: AdvertisementWaitTimeoutMs, activateProximityLock: true, TriggerKind.Untargeted);
        }

        private async Task OnStartPairedConnectionAsync(StartHwVaultPairedConnectionMessage message)
        {
            if (Interlocked.CompareExchange(ref _started, 0, 0) == 0) return;

            // A request without an id is answered without being admitted, so it never contends
            // with a run in flight.
            if (string.IsNullOrEmpty(message.WindowsDeviceId))
            {
                _logger.LogWarning("Manual connection request from the UI names no vault; reporting it as no link.");
                await ReportOutcomeAsync(HwVaultManualConnectionOutcome.NoLink, deviceId: null);
                return;
            }

            _logger.LogInformation("Manual connection triggered via UI button for {HwVault}.",
                _hwVaultManager.GetVaultId(message.WindowsDeviceId));
            await RunTriggerAsync(message.WindowsDeviceId, message.TimeoutMs, activateProximityLock: false, TriggerKind.Targeted);
        }

        public async Task StartTapConnectionAsync(string windowsDeviceId)
        {
            if (Interlocked.CompareExchange(ref _started, 0, 0) == 0) return;

            // With no unlock pending, a tap on a key that already works has nothing to do.
            if (!IsUnlockAhead() && _workingStatus.IsWorking(windowsDeviceId))
            {
                _logger.LogInformation("Tap for {HwVault} ignored: no unlock is pending and the key already works.",
                    _hwVaultManager.GetVaultId(windowsDeviceId));
                return;
            }

            // A tap gets a longer deadline than the command link's 10 seconds.
            _logger.LogInformation("Manual connection triggered by a tap on the dongle for {HwVault}.",
                _hwVaultManager.GetVaultId(windowsDeviceId));
            await RunTriggerAsync(windowsDeviceId, waitTimeoutMs: 30000, activateProximityLock: false, TriggerKind.Tap);
        }

        /// <summary>
        /// Admits the trigger, runs it, retires it and then reports its
        /// pre-run failure and outcome. A superseded run reports itself as
        /// busy; a run that threw reports a failure.
        /// </summary>
        private async Task RunTriggerAsync(string deviceId, int waitTimeoutMs,
            bool activateProximityLock, TriggerKind kind)
        {
            // Taps count as targeted here: they name a vault and go through RunTargetedAsync.
            bool isTargeted = kind != TriggerKind.Untargeted;
            // One token source per run. It is disposed on decline or in the finally, and never
            // after the trigger is retired.
            var cts = new CancellationTokenSource();
            var self = new InFlightTrigger(isTargeted, cts);

            InFlightTrigger older = null;
            bool declined = false;
            // Admission rule: a targeted request replaces a targeted run in flight. A tap or
            // untargeted request is declined while anything runs, and an untargeted or tap run in
            // flight declines every newcomer.
            lock (_triggerSync)
            {
                if (_inFlight != null)
                {
                    if (kind == TriggerKind.Targeted && _inFlight.IsTargeted)
                        older = _inFlight;
                    else
                        declined = true;
                }
                if (!declined)
                    _inFlight = self;
            }

            // A declined tap is dropped without a report; any other declined
            // request is reported as busy.
            if (declined && kind == TriggerKind.Tap)
            {
                _logger.LogInformation("Tap for {HwVault} ignored: another manual connection is in flight.",
                    _hwVaultManager.GetVaultId(deviceId));
                cts.Dispose();
                return;
            }

            if (declined)
            {
                _logger.LogInformation("Manual connection for {HwVault} declined: another trigger is in flight.",
                    deviceId is null ? "(any)" : _hwVaultManager.GetVaultId(deviceId));
                cts.Dispose();
                await ReportOutcomeAsync(HwVaultManualConnectionOutcome.Dropped, deviceId);
                return;
            }

            // The older run is cancelled outside the lock, after this run is already current. Its
            // finally sees that _inFlight is no longer itself and leaves it alone.
            older?.Cts.Cancel();

            TriggerEnd end;
            try
            {
                // A tap with no unlock pending is announced before it runs.
                if (kind == TriggerKind.Tap && !IsUnlockAhead())
                {
                    // The announcement goes out after admission, so a declined tap is never
                    // announced.
                    await _metaPubSub.Publish(new HwVaultTapConnectionStartedMessage { WindowsDeviceId = deviceId },
                        new PubSubOptions());
                }

                end = isTargeted
                    ? await RunTargetedAsync(deviceId, waitTimeoutMs, activateProximityLock, isTap: kind == TriggerKind.Tap, cts.Token)
                    : await RunUntargetedAsync(waitTimeoutMs, activateProximityLock, cts.Token);
            }
            catch (OperationCanceledException) when (cts.IsCancellationRequested)
            {
                _logger.LogInformation("Manual connection for {HwVault} was superseded by a newer request.",
                    deviceId is null ? "(any)" : _hwVaultManager.GetVaultId(deviceId));
                end = new TriggerEnd(HwVaultManualConnectionOutcome.Dropped);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Manual connection for {HwVault} threw.",
                    deviceId is null ? "(any)" : _hwVaultManager.GetVaultId(deviceId));
                end = new TriggerEnd(HwVaultManualConnectionOutcome.Failed, HwVaultPreRunFailure.Failed);
            }
            finally
            {
                lock (_triggerSync)
                {
                    // Only the trigger that is still current retires it: a
                    // superseded one must not clear the trigger that replaced it.
                    if (ReferenceEquals(_inFlight, self)) _inFlight = null;
                }
                cts.Dispose();
            }

            // A targeted run that found no link clears the failure held for
            // that vault.
            if (isTargeted && end.PreRunFailure == HwVaultPreRunFailure.NoLink)
                _heldFailures.Clear(deviceId);

            if (end.PreRunFailure is { } failure)
                await ReportPreRunFailureAsync(failure, end.DeviceId ?? deviceId);

            await ReportOutcomeAsync(end.Outcome, deviceId);
        }

        /// <summary>
        /// Targeted connect: requests a connection to the named vault unless
        /// it is already linked and waits for the link. A tap then goes its
        /// own way; otherwise, while the workstation unlocker is connected,
        /// the vault has to report itself within range before unlocking.
        /// </summary>
        private async Task<TriggerEnd> RunTargetedAsync(string deviceId, int timeoutMs,
            bool activateProximityLock, bool isTap, CancellationToken ct)
        {
            // The ignore list is emptied at the start of every run, before the pairing check.
            _ignoreList.Clear();

            if (!IsPaired(deviceId))
            {
                _logger.LogWarning("Manual connection: {HwVault} is not paired.", _hwVaultManager.GetVaultId(deviceId));
                return new TriggerEnd(HwVaultManualConnectionOutcome.NoLink, HwVaultPreRunFailure.NoLink);
            }

            // One deadline spans both the link wait and the proximity wait.
            using var deadlineCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Example: a UI request with TimeoutMs 10000 whose link comes up after 4000 ms leaves
            // 6000 ms for the proximity wait, not a fresh 10000.
            deadlineCts.CancelAfter(TimeSpan.FromMilliseconds(timeoutMs));
            CancellationToken deadline = deadlineCts.Token;

            // A vault that is already linked needs no connect request.
            bool alreadyLinked = _hwVaultManager.TryGetConnectedDevice(deviceId) is not null;
            if (!alreadyLinked)
            {
                // On a locked console the waiting notification is the only
                // feedback the user has while the link is being set up.
                if (_workstationHelper.IsConsoleSessionLocked())
                    await _clientUi.SendNotificationAsync(TranslationSource.Instance["HwVault.ManualConnection.WaitingForDevice"], 2);

                _logger.LogInformation("Manual connection: waiting up to {TimeoutMs} ms for the link to {HwVault}.",
                    timeoutMs, _hwVaultManager.GetVaultId(deviceId));

                // The request is started before the wait; the wait checks the
                // link again after subscribing, so a connect that lands in
                // between is not missed.
                var connectTask = RequestConnectionAsync(deviceId, ct);
                // Linked has no case: it falls through to the tap, interactive or proximity steps
                // below.
                switch (await WaitForLinkAsync(deviceId, connectTask, deadline, ct))
                {
                    case LinkWait.TimedOut:
                        _logger.LogInformation("Manual connection: no link to {HwVault} before timeout.",
                            _hwVaultManager.GetVaultId(deviceId));
                        await _clientUi.SendNotificationAsync(string.Empty, 2);
                        return new TriggerEnd(HwVaultManualConnectionOutcome.NoLink, HwVaultPreRunFailure.NoLink);

                    case LinkWait.Unsupported:
                        // The vault came up but its device information cannot
                        // be read; reporting that as no link would be wrong.
                        _logger.LogInformation("Manual connection: {HwVault} runs firmware whose device information cannot be read.",
                            _hwVaultManager.GetVaultId(deviceId));
                        await _clientUi.SendNotificationAsync(string.Empty, 2);
                        return new TriggerEnd(HwVaultManualConnectionOutcome.Unsupported);
                }
            }

            // A tap skips both the interactive check and the proximity wait; TriggerTapAsync
            // decides on its own whether an unlock lies ahead.
            if (isTap)
                return await TriggerTapAsync(deviceId);

            // On an interactive workstation the vault is connected without a
            // distance test.
            if (!_workstationUnlocker.IsConnected)
            {
                _logger.LogInformation("Manual connection: workstation is interactive, so {HwVault} is connected without a distance test.",
                    _hwVaultManager.GetVaultId(deviceId));
                await _clientUi.SendNotificationAsync(string.Empty, 2);
                return await TriggerUnlockAsync(deviceId, cause: null, activateProximityLock);
            }

            // Otherwise the vault must report itself within range before
            // any unlock is attempted.
            _logger.LogInformation("Manual connection: an unlock is to be attempted, so {HwVault} has to report itself within proximity.",
                _hwVaultManager.GetVaultId(deviceId));
            var proximity = await WaitForProximityAsync(deviceId, deadline, ct);
            await _clientUi.SendNotificationAsync(string.Empty, 2);

            switch (proximity.Verdict)
            {
                case ProximityVerdict.InRange:
                    return await TriggerUnlockAsync(deviceId,
                        WorkstationActionCause.HardwareVaultUserConnect(proximity.SerialNumber),
                        activateProximityLock);
                case ProximityVerdict.OutOfRange:
                    // Samples were seen, but none came within the threshold.
                    return new TriggerEnd(HwVaultManualConnectionOutcome.TooFar, HwVaultPreRunFailure.Failed);
                default:
                    // No distance reading arrived, so the range is unknown and
                    // no unlock is attempted.
                    return new TriggerEnd(HwVaultManualConnectionOutcome.Failed, HwVaultPreRunFailure.Failed);
            }
        }

        /// <summary>
        /// A tap on the dongle of a linked vault. With no unlock ahead the
        /// vault is just connected; otherwise it unlocks without a distance
        /// test.
        /// </summary>
        private async Task<TriggerEnd> TriggerTapAsync(string deviceId)
        {
            await _clientUi.SendNotificationAsync(string.Empty, 2);

            if (!IsUnlockAhead())
            {
                _logger.LogInformation("Manual connection: {HwVault} was tapped on the dongle on an unlocked workstation; connecting it.",
                    _hwVaultManager.GetVaultId(deviceId));
                return await TriggerUnlockAsync(deviceId, cause: null, activateProximityLock: false);
            }

            _logger.LogInformation("Manual connection: {HwVault} was tapped on the dongle, so it is unlocked without a distance test.",
                _hwVaultManager.GetVaultId(deviceId));
            // Null when the vault is no longer linked; the serial number is then passed on as
            // null.
            string serialNumber = _hwVaultManager.TryGetConnectedDevice(deviceId)?.SerialNumber;
            return await TriggerUnlockAsync(deviceId,
                WorkstationActionCause.HardwareVaultTap(serialNumber),
                activateProximityLock: true);
        }

        /// <summary>
        /// Whether an unlock lies ahead: the workstation unlocker is connected
        /// or the console session is locked.
        /// </summary>
        private bool IsUnlockAhead()
        {
            return _workstationUnlocker.IsConnected || _workstationHelper.IsConsoleSessionLocked();
        }

        /// <summary>
        /// Requests a connection to the vault. A null result means the request
        /// was cancelled or failed; the link wait then resolves against the
        /// connected event and the deadline alone.
        /// </summary>
        private async Task<ConnectResult> RequestConnectionAsync(string deviceId, CancellationToken ct)
        {
            try
            {
                return await _hwVaultManager.ConnectAsync(deviceId, (ManualConnectRequest)null, ct);
            }
            catch (OperationCanceledException)
            {
                // Cancellation of the trigger returns null here. WaitForLinkAsync then sees the
                // same token cancelled and lets the cancellation propagate.
                return null;
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Manual connection: the connect request for {HwVault} failed.", _hwVaultManager.GetVaultId(deviceId));
                return null;
            }
        }

        /// <summary>
        /// Untargeted connect: waits for any paired vault within the unlock
        /// proximity, then unlocks with it.
        /// </summary>
        private async Task<TriggerEnd> RunUntargetedAsync(int advertisementWaitTimeoutMs, bool activateProximityLock, CancellationToken ct)
        {
            // Cleared as in the targeted run.
            _ignoreList.Clear();

            // See the note in RunTargetedAsync on the waiting notification.
            if (_workstationHelper.IsConsoleSessionLocked())
                await _clientUi.SendNotificationAsync(TranslationSource.Instance["HwVault.ManualConnection.WaitingForDevice"], 2);

            HwVaultDistanceSample device;
            try
            {
                using var advCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                advCts.CancelAfter(TimeSpan.FromMilliseconds(advertisementWaitTimeoutMs));
                device = await WaitForAdvertisementAsync(advCts.Token);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                _logger.LogInformation("Manual connection: no paired device in proximity before timeout.");
                await _clientUi.SendNotificationAsync(string.Empty, 2);
                return new TriggerEnd(HwVaultManualConnectionOutcome.NoLink, HwVaultPreRunFailure.DeviceNotFound);
            }

            _logger.LogInformation("Manual connection: {HwVault} within range; triggering unlock.",
                _hwVaultManager.GetVaultId(device.DeviceId));

            await _clientUi.SendNotificationAsync(string.Empty, 2);
            return await TriggerUnlockAsync(device.DeviceId,
                WorkstationActionCause.HardwareVaultUserConnect(device.SerialNumber),
                activateProximityLock);
        }

        /// <summary>
        /// Runs the unlock trigger and maps its result to the end of the run.
        /// A result other than success or a run failure also carries a
        /// pre-run failure for the vault.
        /// </summary>
        /// <param name="cause">
        /// What caused the unlock. Null when the unlock did not follow a
        /// hardware-vault connect.
        /// </param>
        private async Task<TriggerEnd> TriggerUnlockAsync(string deviceId, WorkstationActionCause cause, bool activateProximityLock)
        {
            // The unlock gets no cancellation token. Once it has started, a newer request cancels
            // only this run's waits, not the unlock itself.
            var r = await _unlockTrigger.TryUnlockAsync(deviceId, activateProximityLock, cause, CancellationToken.None);
            return r switch
            {
                HwVaultUnlockAttemptResult.Succeeded => new TriggerEnd(HwVaultManualConnectionOutcome.Succeeded, PreRunFailure: null),
                HwVaultUnlockAttemptResult.RunFailed => new TriggerEnd(HwVaultManualConnectionOutcome.Failed),
                _ => new TriggerEnd(HwVaultManualConnectionOutcome.Failed, HwVaultPreRunFailure.Failed, deviceId),
            };
        }

        /// <summary>
        /// Hands the pre-run failure to the reporter. Reporter errors are
        /// logged and swallowed so a failing report cannot unwind the
        /// manual-trigger handler.
        /// </summary>
        private async Task ReportPreRunFailureAsync(HwVaultPreRunFailure failure, string deviceId)
        {
            try
            {
                await _failureReporter.ReportPreRunAsync(failure, deviceId);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Manual connection: failure report {Failure} could not be delivered.", failure);
            }
        }

        /// <summary>
        /// Publishes the outcome of a manual connection. DeviceId is null when
        /// the request named no vault.
        /// </summary>
        private Task ReportOutcomeAsync(HwVaultManualConnectionOutcome outcome, string deviceId)
        {
            return _metaPubSub.Publish(new HwVaultManualConnectionCompletedMessage
            {
                Outcome = outcome,
                WindowsDeviceId = deviceId,
            }, new PubSubOptions());
        }

        private bool IsPaired(string deviceId)
        {
            // Device ids are matched without regard to case, as in the link and proximity
            // handlers.
            return _hwVaultManager.PairedVaults.Any(p =>
                string.Equals(p.WindowsDeviceId, deviceId, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Waits until the target vault reports a connection. When the connect
        /// request completes first with an unsupported-device error, that is
        /// returned as its own result. The subscription is removed on every
        /// exit path so a superseded attempt cannot leak a handler.
        /// </summary>
        private async Task<LinkWait> WaitForLinkAsync(string deviceId, Task<ConnectResult> request,
            CancellationToken deadline, CancellationToken triggerCt)
        {
            // Continuations run asynchronously, so TrySetResult in the event handler does not run
            // the awaiting code on the thread raising the event.
            var tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

            void OnConnected(object sender, HwVaultConnectedEventArgs e)
            {
                if (string.Equals(e.WindowsDeviceId, deviceId, StringComparison.OrdinalIgnoreCase))
                    tcs.TrySetResult();
            }

            // The check inside the try comes after this subscription; the finally removes the
            // handler on every exit, including a linked-already return.
            _hwVaultManager.ClientConnected += OnConnected;
            try
            {
                // Subscribing before checking leaves no gap for a connect to
                // fire into: whichever way it happens, the event is seen.
                if (_hwVaultManager.TryGetConnectedDevice(deviceId) is not null)
                    return LinkWait.Linked;
                // WhenAny yields whichever finishes first, the connected event or the connect
                // request, and WaitAsync bounds that race by the shared deadline. If the event
                // fires first, requestWon is false and the wait below returns at once on the
                // already completed task.
                bool requestWon = await Task.WhenAny(tcs.Task, request).WaitAsync(deadline) == (Task)request;
                // The request has already completed, so this await does not block. A null result
                // (cancelled or failed request) and any error other than unsupported device info
                // fall through to wait for the connected event until the deadline.
                if (requestWon && (await request)?.Error is HwVaultUnsupportedDeviceInfoException)
                    return LinkWait.Unsupported;
                await tcs.Task.WaitAsync(deadline);
                return LinkWait.Linked;
            }
            catch (OperationCanceledException) when (!triggerCt.IsCancellationRequested)
            {
                return LinkWait.TimedOut;
            }
            finally
            {
                _hwVaultManager.ClientConnected -= OnConnected;
            }
        }

        /// <summary>
        /// The verdict of a proximity wait and, when in range, the serial
        /// number of the sample that proved it.
        /// </summary>
        private readonly record struct ProximityOutcome(ProximityVerdict Verdict, string SerialNumber);

        /// <summary>
        /// Waits for a distance sample of the target vault within the unlock
        /// proximity. When the deadline passes, the verdict tells samples that
        /// all stayed beyond the threshold from no sample at all.
        /// </summary>
        private async Task<ProximityOutcome> WaitForProximityAsync(string deviceId, CancellationToken deadline, CancellationToken triggerCt)
        {
            // The threshold is read once per attempt. A setting changed during the wait takes
            // effect only on the next attempt.
            var unlockProximity = _settingsManager.Settings.Proximity.UnlockProximity;
            // As in WaitForLinkAsync, the awaiting code does not run on the thread raising the
            // distance event.
            var tcs = new TaskCompletionSource<HwVaultDistanceSample>(TaskCreationOptions.RunContinuationsAsynchronously);
            var sampleSync = new object();
            bool anySampleSeen = false;
            // Starts at MaxValue so the first sample always becomes the closest. It is logged only
            // when a sample was seen.
            double closestCm = double.MaxValue;

            void OnDistance(object sender, HwVaultDistanceSample e)
            {
                if (!string.Equals(e.DeviceId, deviceId, StringComparison.OrdinalIgnoreCase))
                    return;

                double distance = e.DistanceCm;
                // Samples may arrive on several threads. The catch reads both fields under the
                // same lock, so it sees a matching pair.
                lock (sampleSync)
                {
                    anySampleSeen = true;
                    if (distance < closestCm)
                        closestCm = distance;
                }
                // The threshold is inclusive: with an unlock proximity of 100, a sample of exactly
                // 100 cm counts as in range. TrySetResult keeps only the first qualifying sample.
                if (distance <= unlockProximity)
                    tcs.TrySetResult(e);
            }

            _distanceSource.DistanceMeasured += OnDistance;
            try
            {
                var winning = await tcs.Task.WaitAsync(deadline);

                _logger.LogInformation("Manual connection: {HwVault} reported itself within {Threshold} cm.",
                    _hwVaultManager.GetVaultId(deviceId), unlockProximity);
                return new ProximityOutcome(ProximityVerdict.InRange, winning.SerialNumber);
            }
            catch (OperationCanceledException) when (!triggerCt.IsCancellationRequested)
            {
                bool seen;
                double closest;
                lock (sampleSync)
                {
                    seen = anySampleSeen;
                    closest = closestCm;
                }

                if (seen)
                {
                    _logger.LogInformation("Manual connection: {HwVault} stayed beyond {Threshold} cm for the whole attempt; closest reading {ClosestCm:F0} cm.",
                        _hwVaultManager.GetVaultId(deviceId), unlockProximity, closest);
                    return new ProximityOutcome(ProximityVerdict.OutOfRange, null);
                }

                _logger.LogWarning("Manual connection: no distance sample for {HwVault} before the deadline; distance unknown.",
                    _hwVaultManager.GetVaultId(deviceId));
                return new ProximityOutcome(ProximityVerdict.NeverMeasured, null);
            }
            finally
            {
                _distanceSource.DistanceMeasured -= OnDistance;
            }
        }

        /// <summary>
        /// How a manual connection was requested.
        /// </summary>
        private enum TriggerKind
        {
            /// <summary>The lock screen's command link: a search for whichever vault is in proximity.</summary>
            Untargeted,
            /// <summary>A request from the UI naming one vault.</summary>
            Targeted,
            /// <summary>A tap on the dongle of the named vault.</summary>
            Tap,
        }

        private enum LinkWait
        {
            Linked,
            TimedOut,
            Unsupported,
        }

        private enum ProximityVerdict
        {
            /// <summary>A sample of the target vault was within the unlock threshold.</summary>
            InRange,
            /// <summary>Samples of the target arrived but all were beyond the threshold.</summary>
            OutOfRange,
            /// <summary>No distance sample of the target arrived before the deadline.</summary>
            NeverMeasured,
        }

        /// <summary>
        /// Terminal state of one trigger run: the outcome to publish, an
        /// optional pre-run failure to report, and the device that failure
        /// belongs to when it is named by the run itself.
        /// </summary>
        private readonly record struct TriggerEnd(
            HwVaultManualConnectionOutcome Outcome,
            HwVaultPreRunFailure? PreRunFailure = null,
            string DeviceId = null);

        private async Task<HwVaultDistanceSample> WaitForAdvertisementAsync(CancellationToken ct)
        {
            var tcs = new TaskCompletionSource<HwVaultDistanceSample>(TaskCreationOptions.RunContinuationsAsynchronously);

            void OnDistance(object sender, HwVaultDistanceSample e)
            {
                if (!_hwVaultManager.PairedVaults.Any(p => p.WindowsDeviceId == e.DeviceId))
                    return;

                double distance = e.DistanceCm;
                // Unlike the targeted wait, the threshold is reread for every sample here, so a
                // change during the wait applies at once.
                var settings = _settingsManager.Settings.Proximity;
                // The first paired vault within range wins, whichever it is; later samples are
                // ignored by TrySetResult.
                if (distance <= settings.UnlockProximity)
                    tcs.TrySetResult(e);
            }

            _distanceSource.DistanceMeasured += OnDistance;
            try
            {
                return await tcs.Task.WaitAsync(ct);
            }
            finally
            {
                _distanceSource.DistanceMeasured -= OnDistance;
            }
        }
    }
}
