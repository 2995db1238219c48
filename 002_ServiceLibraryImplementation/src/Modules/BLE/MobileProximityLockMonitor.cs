/*
 * Decides when to lock the workstation on behalf of a paired mobile authenticator. Decision state
 * lives in ProximityLockDecider, and this class feeds it events. NotifyWorkstationUnlocked starts
 * tracking a device, EvaluateRssi records each sample and checks distance, EvaluateDisconnect
 * handles a lost connection, and a one-second timer checks for RSSI silence. Lock, logoff or
 * console disconnect, as well as a locked-session message, clear the tracking. Every lock goes
 * through LockAsync, which first publishes a mobile-proximity cause, so the audit module can
 * attribute the lock when it consumes that cause on the console session's lock. The last sample is
 * shared between the BLE path and the timer thread under _sampleLock.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using SolriRio.Common;
using SolriRio.Common.PubSubMessages.BLE;
using SolriRio.Common.PubSubMessages.ServiceProperties;
using SolriRio.Common.Settings;
using SolriRio.Common.Utils;
using SolriRio.Common.Utils.WorkstationHelper;
using Meta.Lib.Modules.PubSub;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using ServiceLibrary.Implementation.Modules.Audit;
using ServiceLibrary.Implementation.Modules.Audit.Messages;
using ServiceLibrary.Implementation.Settings;
using ServiceLibrary.Implementation.Utils;
using ServiceLibrary.Implementation.WorkstationSession;

namespace ServiceLibrary.Implementation.Modules.BLE
{
    // Locks the workstation when a paired mobile authenticator is lost: when it
    // disconnects, stays out of range, or sends no RSSI for the silence threshold
    // (at least 10 seconds). While a device is tracked, a heartbeat is raised every second.
    internal sealed class MobileProximityLockMonitor : IMobileProximityLockMonitor, IDisposable
    {
        // One tick per second covers every second-based delay.
        static readonly TimeSpan HeartbeatInterval = TimeSpan.FromSeconds(1);

        // A sample whose delivery trails the previous one this much is reported.
        static readonly TimeSpan GapRecordThreshold = TimeSpan.FromSeconds(10);
        /// <summary>
        /// This is a floor for the configured silence: a setting of 5 gives a 10 s threshold, while
        /// 30 stays 30 s.
        /// </summary>
        const int SILENCE_LOCK_MIN_SECONDS = 10;

        /// <summary>
        /// The decider is built here with the same TimeProvider rather than injected, so its clock
        /// matches the timer's and the timestamps passed in.
        /// </summary>
        readonly ProximityLockDecider _decider;
        readonly ISettingsManager<ServiceSettings> _settingsManager;
        readonly IMetaPubSub _metaPubSub;
        readonly IWorkstationLocker _workstationLocker;
        readonly IConsoleSessionMonitor _consoleSessionMonitor;
        readonly IWorkstationHelper _workstationHelper;
        readonly TimeProvider _timeProvider;
        readonly ILogger<MobileProximityLockMonitor> _logger;
        readonly ITimer _tickTimer;
        /// <summary>
        /// Guards _sampleDeviceId, _lastRssi and _lastDistanceMeters, which are written on the RSSI
        /// path and read from the timer callback.
        /// </summary>
        readonly object _sampleLock = new();

        /// <summary>
        /// The device whose last sample is kept. Matching is case-insensitive.
        /// </summary>
        string _sampleDeviceId;
        /// <summary>
        /// Null means no sample has been stored since the last unlock.
        /// </summary>
        int? _lastRssi;
        double _lastDistanceMeters;

        /// <summary>
        /// The CSV lives under the common application data folder, and its header is written when
        /// the file is first created.
        /// </summary>
        readonly string _rssiLogFilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "SolriRio", "logs", "rssi_log.csv");

        public MobileProximityLockMonitor(
            ISettingsManager<ServiceSettings> settingsManager,
            IMetaPubSub metaPubSub,
            IWorkstationLocker workstationLocker,
            IConsoleSessionMonitor consoleSessionMonitor,
            IWorkstationHelper workstationHelper,
            TimeProvider timeProvider,
            ILogger<MobileProximityLockMonitor> logger)
        {
            _settingsManager = settingsManager ?? throw new ArgumentNullException(nameof(settingsManager));
            _metaPubSub = metaPubSub ?? throw new ArgumentNullException(nameof(metaPubSub));
            _workstationLocker = workstationLocker ?? throw new ArgumentNullException(nameof(workstationLocker));
            _consoleSessionMonitor = consoleSessionMonitor ?? throw new ArgumentNullException(nameof(consoleSessionMonitor));
            _workstationHelper = workstationHelper ?? throw new ArgumentNullException(nameof(workstationHelper));
            _timeProvider = timeProvider ?? throw new ArgumentNullException(nameof(timeProvider));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));

            _decider = new ProximityLockDecider(_timeProvider);

            _consoleSessionMonitor.SessionSwitch += OnConsoleSessionSwitch;

            _metaPubSub.Subscribe<SessionStateChangedMessage>(
                MetaPubSubUtils.GetSafeAsyncHandler<SessionStateChangedMessage>(OnSessionStateChanged, _logger));

            // The timer fires one second after construction and then every second until Dispose.
            // OnTick returns at once while no device is tracked.
            _tickTimer = _timeProvider.CreateTimer(
                callback: _ => OnTick(),
                state: null,
                dueTime: HeartbeatInterval,
                period: HeartbeatInterval);
        }

        /// <summary>
        /// Raised from the timer thread with the tracked device id.
        /// </summary>
        public event EventHandler<string> HeartbeatDue;

        public void NotifyWorkstationUnlocked(string deviceId)
        {
            lock (_sampleLock)
            {
                _sampleDeviceId = deviceId;
                // Clearing the last RSSI makes the next stored sample count as the first since
                // this unlock.
                _lastRssi = null;
            }

            _decider.NotifyUnlocked(deviceId);

            _logger.LogInformation(
                "Tracking mobile authenticator {DeviceId} for proximity/disconnect lock; it receives a heartbeat every second.",
                deviceId);
        }

        public async Task EvaluateRssi(string deviceId, int rssi)
        {
            var settings = _settingsManager.Settings;
            double distanceCm = RssiDistanceCalculator.ComputeDistanceCm(rssi);
            // Centimetres are turned into metres rounded to two places; for example, 253.7 cm
            // becomes 2.54 m.
            double distanceMeters = Math.Round(distanceCm / 100.0, 2);

            _logger.LogInformation(
                "Mobile authenticator {DeviceId} RSSI: {Rssi} dBm, distance: {Distance:F2} m",
                deviceId, rssi, distanceMeters);

            // The settings object is read once at the top, so logging, the lock decision and the
            // published message all use the same values.
            if (settings.IsTurnedOnRssiLogFile)
                LogToCSV(rssi, distanceMeters);

            // The sample is recorded before the distance check, so the last RSSI is already
            // current if this check locks.
            RecordSample(deviceId, rssi, distanceMeters);

            // The decider gets the configured lock distance, the lock delay and the current UTC
            // time, and returns true when a lock is due.
            if (_decider.EvaluateDistance(deviceId, distanceMeters,
                settings.ProximityLockDistance, settings.LockDelay, _timeProvider.GetUtcNow()))
            {
                _logger.LogInformation(
                    "Locking workstation — mobile authenticator {DeviceId} out of range for {LockDelay} seconds.",
                    deviceId, settings.LockDelay);
                await LockAsync();
            }

            // The signal level is published for every sample, including one that just triggered a
            // lock.
            MetaPubSubUtils.SafePublish(_metaPubSub,
                new SignalLevelChangedMessage(rssi, settings.ProximityLockDistance, distanceMeters),
                _logger);
        }

        public async Task EvaluateDisconnect(string deviceId)
        {
            // The silence is read before EvaluateDisconnect, so the logged age reflects the state
            // before the disconnect is evaluated.
            var silence = _decider.GetSilence(deviceId);
            if (!_decider.EvaluateDisconnect(deviceId))
                return;

            LogDisconnectLock(deviceId, silence);
            await LockAsync();
        }

        // Runs on a timer-pool thread and never throws.
        void OnTick()
        {
            // The tracked id is read once, so the heartbeat and the silence check in this tick
            // both use the same device.
            string deviceId = _decider.TrackedDeviceId;
            if (deviceId == null)
                return;

            // Two separate try blocks mean a failing heartbeat handler does not skip the silence
            // check.
            try
            {
                HeartbeatDue?.Invoke(this, deviceId);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Heartbeat tick failed.");
            }

            try
            {
                // Settings are read on every tick, so a changed silence setting takes effect
                // within a second.
                EvaluateSilence(deviceId, _settingsManager.Settings.RssiSilenceLockSeconds);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "RSSI silence tick failed.");
            }
        }

        void RecordSample(string deviceId, int rssi, double distanceMeters)
        {
            // The decider returns the gap since the previous sample. When it returns no TimeSpan,
            // nothing is stored or logged.
            if (_decider.RecordSample(deviceId) is not TimeSpan gap)
                return;

            bool firstSinceUnlock;
            lock (_sampleLock)
            {
                // Samples from a device other than the one last unlocked are not stored.
                if (!string.Equals(_sampleDeviceId, deviceId, StringComparison.OrdinalIgnoreCase))
                    return;

                // Whether this is the first sample is decided before _lastRssi is overwritten.
                firstSinceUnlock = _lastRssi is null;
                _lastRssi = rssi;
                _lastDistanceMeters = distanceMeters;
            }

            // Gaps under 10 s are not logged. A 12.3 s gap is logged either as the first RSSI
            // after unlock or as "resumed after 12.3 s".
            if (gap < GapRecordThreshold)
                return;

            if (firstSinceUnlock)
                _logger.LogInformation(
                    "First RSSI from tracked mobile authenticator {DeviceId} arrived {Gap:F1} s after the unlock.",
                    deviceId, gap.TotalSeconds);
            else
                _logger.LogInformation(
                    "RSSI from tracked mobile authenticator {DeviceId} resumed after {Gap:F1} s.",
                    deviceId, gap.TotalSeconds);
        }

        void EvaluateSilence(string deviceId, int rssiSilenceLockSeconds)
        {
            var threshold = TimeSpan.FromSeconds(Math.Max(rssiSilenceLockSeconds, SILENCE_LOCK_MIN_SECONDS));
            if (!_decider.EvaluateSilence(deviceId, threshold, out var silence))
                return;

            // If the console session is already locked, no lock is requested and only the end of
            // tracking is logged.
            if (_workstationHelper.IsConsoleSessionLocked())
            {
                _logger.LogInformation(
                    "No RSSI from tracked mobile authenticator {DeviceId} for {Silence:F0} s (threshold {Threshold:F0} s); the workstation is locked, so the tracking ends without a lock.",
                    deviceId, silence.TotalSeconds, threshold.TotalSeconds);
                return;
            }

            // The last sample is returned only when it belongs to this device; otherwise the "none
            // since the unlock" message is used.
            var (rssi, distanceMeters) = GetLastRssi(deviceId);
            if (rssi.HasValue)
                _logger.LogInformation(
                    "Locking workstation — no RSSI from tracked mobile authenticator {DeviceId} for {Silence:F0} s (threshold {Threshold:F0} s); last RSSI {Rssi} dBm, distance {Distance:F2} m.",
                    deviceId, silence.TotalSeconds, threshold.TotalSeconds, rssi.Value, distanceMeters);
            else
                _logger.LogInformation(
                    "Locking workstation — no RSSI from tracked mobile authenticator {DeviceId} for {Silence:F0} s (threshold {Threshold:F0} s); none since the unlock.",
                    deviceId, silence.TotalSeconds, threshold.TotalSeconds);

            // The timer callback is synchronous, so the task is discarded. LockAsync catches its
            // own exceptions.
            _ = LockAsync();
        }

        async Task LockAsync()
        {
            try
            {
                // The cause is published before the lock request so it is recorded by the time the
                // console lock is reported.
                await MetaPubSubUtils.SafePublish(_metaPubSub,
                    new RecordWorkstationActionCauseMessage(WorkstationActionCause.MobileProximity(null)),
                    _logger);

                await _workstationLocker.RequestLockAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Locking the workstation for the mobile authenticator failed.");
            }
        }

        (int? Rssi, double DistanceMeters) GetLastRssi(string deviceId)
        {
            lock (_sampleLock)
            {
                // For any other device the result is (null, 0.0), which callers treat as having no
                // sample.
                return string.Equals(_sampleDeviceId, deviceId, StringComparison.OrdinalIgnoreCase)
                    ? (_lastRssi, _lastDistanceMeters)
                    : (null, 0.0);
            }
        }

        void LogDisconnectLock(string deviceId, TimeSpan? lastRssiAge)
        {
            var (rssi, _) = GetLastRssi(deviceId);
            // The detailed message needs both a stored RSSI and a known age; missing either one
            // falls back to the shorter message.
            if (rssi.HasValue && lastRssiAge is TimeSpan age)
                _logger.LogInformation(
                    "Locking workstation — tracked mobile authenticator {DeviceId} disconnected; last RSSI {Rssi} dBm {Age:F1} s before.",
                    deviceId, rssi.Value, age.TotalSeconds);
            else
                _logger.LogInformation(
                    "Locking workstation — tracked mobile authenticator {DeviceId} disconnected; no RSSI since the unlock.",
                    deviceId);
        }

        void OnConsoleSessionSwitch(object sender, SessionSwitchReason reason)
        {
            // Only console disconnect, logoff and lock end tracking; unlock, logon and other
            // reasons leave it running.
            if (reason is not (SessionSwitchReason.ConsoleDisconnect
                or SessionSwitchReason.SessionLogoff or SessionSwitchReason.SessionLock))
                return;

            _decider.ClearTracking();
            _logger.LogInformation("Console session {Reason}; cleared mobile authenticator lock tracking.", reason);
        }

        Task OnSessionStateChanged(SessionStateChangedMessage msg)
        {
            // A locked state reported over pub/sub clears tracking the same way as the console
            // lock event.
            if (msg.IsLocked)
            {
                _decider.ClearTracking();
                _logger.LogInformation("Workstation locked; cleared mobile authenticator lock tracking.");
            }
            return Task.CompletedTask;
        }

        void LogToCSV(int rssi, double distance)
        {
            try
            {
                if (string.IsNullOrEmpty(_rssiLogFilePath))
                    return;

                // The header is written only when the file is missing; an existing file is simply
                // appended to.
                if (!File.Exists(_rssiLogFilePath))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(_rssiLogFilePath)!);
                    File.WriteAllText(_rssiLogFilePath, "Timestamp,RSSI (dBm),Distance (m)\n");
                }

                string timestamp = _timeProvider.GetUtcNow().ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
                // Invariant culture keeps the decimal point from clashing with the comma
                // separator. For example, an RSSI of -70 at 2.54 m writes "…,-70,2.54".
                string line = string.Create(CultureInfo.InvariantCulture, $"{timestamp},{rssi},{distance:F2}\n");

                File.AppendAllText(_rssiLogFilePath, line);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error writing to log file: " + ex.Message);
            }
        }

        public void Dispose()
        {
            // The timer is stopped and the console handler detached; the pub/sub subscription made
            // in the constructor is not removed here.
            _tickTimer.Dispose();
            _consoleSessionMonitor.SessionSwitch -= OnConsoleSessionSwitch;
        }
    }
}
