/*
 * Locks the workstation when the vault that unlocked it moves out of range, disconnects or stops
 * reporting distance. It also suppresses and releases vaults when the console session locks, logs
 * off or disconnects. Distance samples, vault connect and disconnect events, session switches and
 * firmware update messages feed the tracking state held by ProximityLockDecider, and a one-second
 * timer checks for silence. NotifyWorkstationUnlocked starts tracking a vault, and a qualifying
 * session switch clears it. Fields shared between these handlers, other than the decider, are
 * guarded by _stateLock; Start must run before any event is handled, and Stop detaches what Start
 * attached.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SolriRio.Common.Settings;
using SolriRio.Common.Utils;
using SolriRio.Common.Utils.WorkstationHelper;
using ZALNELIO.SDK.Client.Management;
using Meta.Lib.Modules.PubSub;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using ServiceLibrary.Implementation.Modules.HwVault.Distance;
using ServiceLibrary.Implementation.Settings;
using ServiceLibrary.Implementation.Utils;
using ServiceLibrary.Implementation.WorkstationSession;

namespace ServiceLibrary.Implementation.Modules.HwVault.ConnectionProcessors
{
    /// <summary>
    /// Locks the workstation when the currently tracked hardware vault moves
    /// away from it. The state machine lives in <see cref="ProximityLockDecider"/>;
    /// this class wires it to real events and the workstation locker.
    /// </summary>
    internal sealed class HwVaultProximityLockMonitor : IHwVaultProximityLockMonitor
    {
        /// <summary>
        /// Period of the silence timer, so a silence is noticed up to about one second after it
        /// passes its threshold.
        /// </summary>
        private static readonly TimeSpan SilenceCheckInterval = TimeSpan.FromSeconds(1);

        // Lower bound on the lock delay for distance silence.
        private const int SILENCE_MIN_LOCK_DELAY_SECONDS = 5;

        private readonly IHwVaultManager _hwVaultManager;
        private readonly Distance.IHwVaultDistanceSource _distanceSource;
        private readonly IMetaPubSub _metaPubSub;
        private readonly IWorkstationLocker _workstationLocker;
        private readonly AdvertisementIgnoreList _ignoreList;
        private readonly ISettingsManager<ProximitySettings> _settingsManager;
        private readonly IConsoleSessionMonitor _consoleSessionMonitor;
        private readonly IWorkstationHelper _workstationHelper;
        private readonly TimeProvider _timeProvider;
        private readonly ILogger<HwVaultProximityLockMonitor> _logger;
        private readonly ProximityLockDecider _decider;

        /// <summary>
        /// Each handler is wrapped once and kept, so Stop unsubscribes the same delegate instances
        /// that Start subscribed.
        /// </summary>
        private readonly Func<HwVaultFirmwareUpdateReleasingMessage, Task> _firmwareUpdateReleasingHandler;
        private readonly Func<SolriRio.Common.PubSubMessages.HwVault.HwVaultFirmwareUpdateReconnectedMessage, Task> _firmwareUpdateReconnectedHandler;

        /// <summary>
        /// Vault ids with a firmware update under way, added on the releasing message and removed
        /// on the reconnected message, compared case-insensitively like the other ids here.
        /// </summary>
        private readonly HashSet<string> _updatingVaultIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Set when a distance sample triggers a lock; the next qualifying session switch reads and
        /// clears it and keeps that vault off the ignore list.
        /// </summary>
        private string _lastProximityLockedDeviceId;
        /// <summary>
        /// Latest distance of a sample the decider accepted, used only for the silence lock log;
        /// cleared whenever tracking of a vault begins.
        /// </summary>
        private (string DeviceId, double DistanceCm)? _lastTrackedDistance;
        private ITimer _silenceTimer;
        /// <summary>
        /// Guards the three fields above and _updatingVaultIds; the decider is always called
        /// outside this lock.
        /// </summary>
        private readonly object _stateLock = new object();

        public HwVaultProximityLockMonitor(
            IHwVaultManager hwVaultManager,
            IHwVaultDistanceSource distanceSource,
            IMetaPubSub metaPubSub,
            IWorkstationLocker workstationLocker,
            AdvertisementIgnoreList ignoreList,
            ISettingsManager<ProximitySettings> settingsManager,
            IConsoleSessionMonitor consoleSessionMonitor,
            IWorkstationHelper workstationHelper,
            TimeProvider timeProvider,
            ILogger<HwVaultProximityLockMonitor> logger)
        {
            _hwVaultManager = hwVaultManager ?? throw new ArgumentNullException(nameof(hwVaultManager));
            _distanceSource = distanceSource ?? throw new ArgumentNullException(nameof(distanceSource));
            _metaPubSub = metaPubSub ?? throw new ArgumentNullException(nameof(metaPubSub));
            _workstationLocker = workstationLocker ?? throw new ArgumentNullException(nameof(workstationLocker));
            _ignoreList = ignoreList ?? throw new ArgumentNullException(nameof(ignoreList));
            _settingsManager = settingsManager ?? throw new ArgumentNullException(nameof(settingsManager));
            _consoleSessionMonitor = consoleSessionMonitor ?? throw new ArgumentNullException(nameof(consoleSessionMonitor));
            _workstationHelper = workstationHelper ?? throw new ArgumentNullException(nameof(workstationHelper));
            _timeProvider = timeProvider ?? throw new ArgumentNullException(nameof(timeProvider));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));

            // The decider shares the injected TimeProvider, so its timestamps come from the same
            // clock as the GetUtcNow calls here.
            _decider = new ProximityLockDecider(_timeProvider);

            _firmwareUpdateReleasingHandler = MetaPubSubUtils.GetSafeHandler<HwVaultFirmwareUpdateReleasingMessage>(OnFirmwareUpdateReleasing, _logger);
            _firmwareUpdateReconnectedHandler = MetaPubSubUtils.GetSafeHandler<SolriRio.Common.PubSubMessages.HwVault.HwVaultFirmwareUpdateReconnectedMessage>(OnFirmwareUpdateReconnected, _logger);
        }

        public void Start()
        {
            _distanceSource.DistanceMeasured += OnDistanceMeasured;
            _hwVaultManager.ClientConnected += OnClientConnected;
            _hwVaultManager.ClientDisconnected += OnClientDisconnected;
            _consoleSessionMonitor.SessionSwitch += OnSessionSwitch;
            _metaPubSub.Subscribe(_firmwareUpdateReleasingHandler);
            _metaPubSub.Subscribe(_firmwareUpdateReconnectedHandler);

            // OnSilenceTick's catch-all never unwinds.
            _silenceTimer = _timeProvider.CreateTimer(
                _ => OnSilenceTick(),
                null, SilenceCheckInterval, SilenceCheckInterval);

            _logger.LogInformation("Proximity lock monitor started.");
        }

        public void Stop()
        {
            // The timer is disposed before the handlers are detached, so no new silence ticks are
            // scheduled; a tick already running may still finish.
            _silenceTimer?.Dispose();
            _silenceTimer = null;

            _distanceSource.DistanceMeasured -= OnDistanceMeasured;
            _hwVaultManager.ClientConnected -= OnClientConnected;
            _hwVaultManager.ClientDisconnected -= OnClientDisconnected;
            _consoleSessionMonitor.SessionSwitch -= OnSessionSwitch;
            _metaPubSub.Unsubscribe(_firmwareUpdateReleasingHandler);
            _metaPubSub.Unsubscribe(_firmwareUpdateReconnectedHandler);

            _logger.LogInformation("Proximity lock monitor stopped.");
        }

        public string TrackedVaultId => _decider.TrackedDeviceId;

        /// <summary>Begins following the vault that just unlocked the workstation.</summary>
        public void NotifyWorkstationUnlocked(string hwVaultId)
        {
            // The previous vault's last distance is dropped first, so a silence lock on the new
            // vault reports none since the unlock until one of its samples is accepted.
            lock (_stateLock)
            {
                _lastTrackedDistance = null;
            }

            _decider.NotifyUnlocked(hwVaultId);

            _logger.LogInformation("Tracking {HwVault} for lock trigger.", _hwVaultManager.GetVaultId(hwVaultId));
        }

        private void OnSessionSwitch(object sender, SessionSwitchReason reason)
        {
            // Console disconnect, session lock and session logoff.
            if (reason != SessionSwitchReason.ConsoleDisconnect &&
                reason != SessionSwitchReason.SessionLock &&
                reason != SessionSwitchReason.SessionLogoff)
                return;

            string lockedId;
            // The id is read and cleared in one locked step, so a distance lock exempts its vault
            // from suppression for a single session switch only.
            lock (_stateLock)
            {
                lockedId = _lastProximityLockedDeviceId;
                _lastProximityLockedDeviceId = null;
            }

            // Tracking ends before vaults are ignored and released; the silence tick returns early
            // once TrackedDeviceId is null.
            ClearTracking($"the console session switched: {reason}");

            // Release every vault connected at the switch.
            string[] connectedIds = _hwVaultManager.ConnectedVaultIds.ToArray();
            // Connected ids are copied once, so the ignore pass and the release pass cover the
            // same set even if vaults connect or drop meanwhile.
            IgnoreAllVaults(connectedIds, lockedId, reason);
            // The release is not awaited, so the session switch handler returns at once;
            // ReleaseAllAsync logs each failure itself.
            _ = ReleaseAllAsync(connectedIds, reason);
        }

        private void ClearTracking(string reason)
        {
            // The id is read before clearing so the log can name the vault; nothing is logged when
            // no vault was tracked.
            string trackedId = _decider.TrackedDeviceId;
            if (trackedId is not null)
            {
                _logger.LogInformation("No longer tracking {HwVault} for lock trigger — {Reason}.",
                    _hwVaultManager.GetVaultId(trackedId), reason);
            }
            _decider.ClearTracking();
        }

        /// <summary>
        /// Ignores every detached and connected vault except the one matching skipIgnoreId
        /// case-insensitively; with a null skipIgnoreId no id matches, so all are ignored.
        /// </summary>
        private void IgnoreAllVaults(
            IReadOnlyList<string> connectedIds,
            string skipIgnoreId,
            SessionSwitchReason reason)
        {
            foreach (var detachedId in _hwVaultManager.DetachedVaultIds)
            {
                if (string.Equals(detachedId, skipIgnoreId, StringComparison.OrdinalIgnoreCase))
                    continue;
                _ignoreList.Ignore(detachedId);
                _logger.LogInformation("Console session {Reason}; detached {HwVault} has its proximity unlock suppressed.",
                    reason, _hwVaultManager.GetVaultId(detachedId));
            }

            foreach (var id in connectedIds)
            {
                // True when this vault is not the one that just locked by distance; such vaults
                // are ignored, and this value is logged as Suppressed.
                bool skipped = !string.Equals(id, skipIgnoreId, StringComparison.OrdinalIgnoreCase);
                if (skipped)
                {
                    _ignoreList.Ignore(id);
                }
                // The auth state is logged as unknown when the vault is no longer found among the
                // connected devices.
                _logger.LogInformation("Console session {Reason}; {HwVault} (auth state {AuthState}), proximity unlock suppressed: {Suppressed}; releasing it with its PIN session kept.",
                    reason,
                    _hwVaultManager.GetVaultId(id),
                    _hwVaultManager.TryGetConnectedDevice(id)?.CurrentAuth.Auth.ToString() ?? "unknown",
                    skipped);
            }
        }

        /// <summary>
        /// Releases vaults one at a time in list order; an exception from one release is logged and
        /// the loop moves on to the next vault.
        /// </summary>
        private async Task ReleaseAllAsync(IReadOnlyList<string> hwVaultIds, SessionSwitchReason reason)
        {
            foreach (string hwVaultId in hwVaultIds)
            {
                try
                {
                    var outcome = await _hwVaultManager.ReleaseAsync(hwVaultId);
                    // Disconnected means the link was dropped instead of kept, which is logged as
                    // a warning; any other outcome is logged as information.
                    if (outcome == ReleaseOutcome.Disconnected)
                    {
                        _logger.LogWarning("Console session {Reason}; {HwVault} could not be released with its link kept; its link was dropped.",
                            reason, _hwVaultManager.GetVaultId(hwVaultId));
                    }
                    else
                    {
                        _logger.LogInformation("Console session {Reason}; {HwVault} released: {Outcome}.",
                            reason, _hwVaultManager.GetVaultId(hwVaultId), outcome);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Console session {Reason}; releasing {HwVault} failed.",
                        reason, _hwVaultManager.GetVaultId(hwVaultId));
                }
            }
        }

        /// <summary>
        /// Declared async void because it is an event handler; LockAsync catches and logs its own
        /// exceptions.
        /// </summary>
        private async void OnClientDisconnected(object sender, HwVaultDisconnectedEventArgs e)
        {
            // The suppression check runs before the setting check, so a suppressed vault is logged
            // as skipped even with proximity lock turned off.
            if (_ignoreList.IsIgnoredUntilCleared(e.WindowsDeviceId))
            {
                _logger.LogInformation("Skipping proximity lock for {HwVault}: device is suppressed until cleared.",
                    _hwVaultManager.GetVaultId(e.WindowsDeviceId));
                return;
            }

            if (!_settingsManager.Settings.Proximity.EnabledLockByProximity)
                return;
            if (!_decider.EvaluateDisconnect(e.WindowsDeviceId))
                return;

            _logger.LogInformation("Locking workstation — tracked {HwVault} disconnected and proximity lock is enabled.",
                _hwVaultManager.GetVaultId(e.WindowsDeviceId));

            // A disconnect lock records no vault name, unlike a distance lock, which passes the
            // serial number.
            await LockAsync(vaultName: null);
        }

        private async void OnDistanceMeasured(object sender, HwVaultDistanceSample e)
        {
            var distance = e.DistanceCm;

            _logger.LogInformation("{HwVault} distance: {DistanceCm:F2} cm ({Method})",
                _hwVaultManager.GetVaultId(e.DeviceId), distance, e.Method);

            var proximitySettings = _settingsManager.Settings.Proximity;

            // Detached vaults still feed the decider below but publish no proximity change.
            if (!e.IsDetached)
            {
                _ = MetaPubSubUtils.SafePublish(_metaPubSub,
                    new SolriRio.Common.PubSubMessages.HwVault.HwVaultProximityChangedMessage(
                        e.DeviceId, distance, proximitySettings.LockProximity), null);
            }

            // ---- State evaluation (monitor active regardless of the setting) ----
            var recorded = _decider.RecordSample(e.DeviceId);

            // A value from RecordSample marks the sample as accepted; only then is it kept as the
            // last distance for the silence log.
            if (recorded.HasValue)
            {
                lock (_stateLock)
                {
                    _lastTrackedDistance = (e.DeviceId, distance);
                }
            }

            // Samples are recorded even with the setting off, but only the tracked vault with the
            // setting on can reach a distance lock.
            if (!_decider.IsTracking(e.DeviceId) || !proximitySettings.EnabledLockByProximity)
                return;

            // The decider gets the lock distance, the lock delay in seconds and the current time,
            // and returns whether to lock now.
            bool shouldLock = _decider.EvaluateDistance(
                e.DeviceId, distance,
                proximitySettings.LockProximity, proximitySettings.LockDelay,
                _timeProvider.GetUtcNow());

            if (shouldLock)
            {
                lock (_stateLock)
                {
                    // Stored before the lock is requested, so the session switch handler can find
                    // this vault and leave it off the ignore list.
                    _lastProximityLockedDeviceId = e.DeviceId;
                }

                // Any activity suppression left on the departing vault is lifted, and the log line
                // is written only when one existed.
                if (_ignoreList.RemoveActivitySuppression(e.DeviceId))
                {
                    _logger.LogInformation("Lifted the leftover proximity unlock suppression of departed {HwVault}.",
                        _hwVaultManager.GetVaultId(e.DeviceId));
                }
            }

            if (shouldLock)
            {
                _logger.LogInformation("Locking workstation — {HwVault} out of range for {LockDelay} seconds.",
                    _hwVaultManager.GetVaultId(e.DeviceId), proximitySettings.LockDelay);

                await LockAsync(e.SerialNumber);
            }
        }

        private void OnSilenceTick()
        {
            try
            {
                string deviceId = _decider.TrackedDeviceId;
                if (deviceId is null)
                    return;

                if (IsUpdating(deviceId))
                {
                    // During a firmware update the silence restarts on every tick, so time spent
                    // updating never counts toward the threshold.
                    _decider.RestartSilence(deviceId);
                    return;
                }

                var proximitySettings = _settingsManager.Settings.Proximity;
                if (!proximitySettings.EnabledLockByProximity)
                    return;

                // The threshold is twice the lock delay, with a floor of five seconds. For
                // example, a LockDelay of 3 gives 2 × 5 = 10 s, and a LockDelay of 8 gives 16 s.
                TimeSpan silenceThreshold = TimeSpan.FromSeconds(2 *
                    Math.Max(proximitySettings.LockDelay, SILENCE_MIN_LOCK_DELAY_SECONDS));

                // The decider reports whether the silence it measured for this vault reached the
                // threshold, and passes out that silence for the logs.
                if (!_decider.EvaluateSilence(deviceId, silenceThreshold, out TimeSpan silence))
                    return;

                // An already locked console gets no lock request; the tick only logs and returns.
                if (_workstationHelper.IsConsoleSessionLocked())
                {
                    _logger.LogInformation("No distance from tracked {HwVault} for {Silence:F0} s (threshold {Threshold:F0} s); the workstation is locked, so the tracking ends without a lock.",
                        _hwVaultManager.GetVaultId(deviceId), silence.TotalSeconds, silenceThreshold.TotalSeconds);
                    return;
                }

                // The last distance appears in the log only when it came from this same vault.
                if (GetLastDistanceCm(deviceId) is { } lastCm)
                {
                    _logger.LogInformation("Locking workstation — no distance from tracked {HwVault} for {Silence:F0} s (threshold {Threshold:F0} s) and proximity lock is enabled; last distance {DistanceCm:F2} cm.",
                        _hwVaultManager.GetVaultId(deviceId), silence.TotalSeconds, silenceThreshold.TotalSeconds, lastCm);
                }
                else
                {
                    _logger.LogInformation("Locking workstation — no distance from tracked {HwVault} for {Silence:F0} s (threshold {Threshold:F0} s) and proximity lock is enabled; none since the unlock.",
                        _hwVaultManager.GetVaultId(deviceId), silence.TotalSeconds, silenceThreshold.TotalSeconds);
                }

                // Not awaited inside the synchronous tick; LockAsync handles its own exceptions.
                _ = LockAsync(vaultName: null);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Proximity lock silence tick failed.");
            }
        }

        /// <summary>
        /// Publishes the audit cause before requesting the lock, with vaultName passed through as
        /// given, even when null. Any exception from either step is logged and swallowed, so
        /// callers can discard the task.
        /// </summary>
        private async Task LockAsync(string vaultName)
        {
            try
            {
                await MetaPubSubUtils.SafePublish(_metaPubSub,
                    new Audit.Messages.RecordWorkstationActionCauseMessage(
                        ServiceLibrary.Implementation.Modules.Audit.WorkstationActionCause.HardwareVaultProximity(vaultName)),
                    _logger);
                await _workstationLocker.RequestLockAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Locking the workstation for the hardware vault failed.");
            }
        }

        private double? GetLastDistanceCm(string hwVaultId)
        {
            lock (_stateLock)
            {
                // Null when no sample was kept or when the kept sample belongs to a different
                // vault.
                return _lastTrackedDistance is { } sample &&
                       string.Equals(sample.DeviceId, hwVaultId, StringComparison.OrdinalIgnoreCase)
                    ? sample.DistanceCm
                    : null;
            }
        }

        private bool IsUpdating(string hwVaultId)
        {
            lock (_stateLock)
            {
                return _updatingVaultIds.Contains(hwVaultId);
            }
        }

        /// <summary>
        /// Marks the vault as updating, so silence ticks restart its silence instead of counting
        /// it; the log line is written only for the tracked vault.
        /// </summary>
        private Task OnFirmwareUpdateReleasing(HwVaultFirmwareUpdateReleasingMessage msg)
        {
            lock (_stateLock)
            {
                _updatingVaultIds.Add(msg.HwVaultId);
            }

            if (_decider.IsTracking(msg.HwVaultId))
            {
                _logger.LogInformation("Not counting the silence of tracked {HwVault} while its firmware updates.",
                    _hwVaultManager.GetVaultId(msg.HwVaultId));
            }

            return Task.CompletedTask;
        }

        private Task OnFirmwareUpdateReconnected(SolriRio.Common.PubSubMessages.HwVault.HwVaultFirmwareUpdateReconnectedMessage msg)
        {
            bool wasUpdating;
            lock (_stateLock)
            {
                // Remove reports whether a releasing message came first; the log below is written
                // only in that case.
                wasUpdating = _updatingVaultIds.Remove(msg.HwVaultId);
            }

            if (!_decider.IsTracking(msg.HwVaultId))
                return Task.CompletedTask;

            // Full grace period after the update.
            _decider.RestartSilence(msg.HwVaultId);

            if (wasUpdating)
            {
                _logger.LogInformation("Counting the silence of tracked {HwVault} again after its firmware update (restored: {Restored}).",
                    _hwVaultManager.GetVaultId(msg.HwVaultId), msg.Restored);
            }
            return Task.CompletedTask;
        }

        private void OnClientConnected(object sender, HwVaultConnectedEventArgs e)
        {
            // Every connect restarts the silence for that id, so a reconnect gap does not count;
            // the decider receives the id whether or not it is tracked.
            _decider.RestartSilence(e.WindowsDeviceId);
        }
    }
}
