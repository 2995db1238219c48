namespace ServiceLibrary.Implementation.Utils
{
    /// <summary>
    /// The walk-away lock rules for the one device that unlocked the workstation: it locks when the
    /// device stays beyond the lock distance for the lock delay, when it disconnects, or when it
    /// falls silent past a threshold. Each lock ends the tracking, so one departure locks once.
    /// Distances are in whatever unit the caller's threshold uses.
    /// </summary>
    internal sealed class ProximityLockDecider
    {
        private readonly TimeProvider _timeProvider;
        private readonly object _lock = new();
        private string? _trackedId;
        private DateTimeOffset? _outOfRangeSince;
        private DateTimeOffset _lastHeard;

        public ProximityLockDecider(TimeProvider timeProvider)
        {
            _timeProvider = timeProvider ?? throw new ArgumentNullException(nameof(timeProvider));
        }

        public string? TrackedDeviceId
        {
            get { lock (_lock) return _trackedId; }
        }

        /// <summary>
        /// Starts tracking the device; its silence counts from now.
        /// </summary>
        public void NotifyUnlocked(string deviceId)
        {
            lock (_lock)
            {
                _trackedId = deviceId;
                _outOfRangeSince = null;
                _lastHeard = _timeProvider.GetUtcNow();
            }
        }

        public void ClearTracking()
        {
            lock (_lock)
            {
                _trackedId = null;
                _outOfRangeSince = null;
            }
        }

        public bool IsTracking(string deviceId)
        {
            lock (_lock) return IsTrackedLocked(deviceId);
        }

        /// <summary>
        /// Notes a sample from the tracked device and returns the time since the previous one (or
        /// since the unlock); null for any other device.
        /// </summary>
        public TimeSpan? RecordSample(string deviceId)
        {
            lock (_lock)
            {
                if (!IsTrackedLocked(deviceId))
                    return null;

                var now = _timeProvider.GetUtcNow();
                var gap = now - _lastHeard;
                _lastHeard = now;
                return gap;
            }
        }

        /// <summary>
        /// True once the tracked device has been beyond <paramref name="lockProximity"/> for
        /// <paramref name="lockDelaySeconds"/> without a sample back in range.
        /// </summary>
        public bool EvaluateDistance(string deviceId, double distance, double lockProximity, int lockDelaySeconds, DateTimeOffset now)
        {
            lock (_lock)
            {
                if (!IsTrackedLocked(deviceId))
                    return false;

                if (distance <= lockProximity)
                {
                    _outOfRangeSince = null;
                    return false;
                }

                _outOfRangeSince ??= now;
                if (now - _outOfRangeSince.Value < TimeSpan.FromSeconds(lockDelaySeconds))
                    return false;

                ClearLocked();
                return true;
            }
        }

        /// <summary>
        /// True when the tracked device disconnected.
        /// </summary>
        public bool EvaluateDisconnect(string deviceId)
        {
            lock (_lock)
            {
                if (!IsTrackedLocked(deviceId))
                    return false;

                ClearLocked();
                return true;
            }
        }

        /// <summary>
        /// True when nothing was heard from the tracked device for <paramref name="threshold"/>.
        /// </summary>
        public bool EvaluateSilence(string deviceId, TimeSpan threshold, out TimeSpan silence)
        {
            lock (_lock)
            {
                silence = TimeSpan.Zero;
                if (!IsTrackedLocked(deviceId))
                    return false;

                silence = _timeProvider.GetUtcNow() - _lastHeard;
                if (silence < threshold)
                    return false;

                ClearLocked();
                return true;
            }
        }

        /// <summary>
        /// Counts the tracked device's silence from now.
        /// </summary>
        public void RestartSilence(string deviceId)
        {
            lock (_lock)
            {
                if (IsTrackedLocked(deviceId))
                    _lastHeard = _timeProvider.GetUtcNow();
            }
        }

        /// <summary>
        /// The time since the tracked device was last heard; null for any other device.
        /// </summary>
        public TimeSpan? GetSilence(string deviceId)
        {
            lock (_lock)
            {
                return IsTrackedLocked(deviceId) ? _timeProvider.GetUtcNow() - _lastHeard : null;
            }
        }

        private bool IsTrackedLocked(string deviceId) =>
            _trackedId is not null && string.Equals(_trackedId, deviceId, StringComparison.OrdinalIgnoreCase);

        private void ClearLocked()
        {
            _trackedId = null;
            _outOfRangeSince = null;
        }
    }
}
