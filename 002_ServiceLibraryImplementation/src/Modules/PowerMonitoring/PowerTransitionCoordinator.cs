using SolriRio.Common.Utils;
using Meta.Lib.Modules.PubSub;
using Microsoft.Extensions.Logging;
using ServiceLibrary.Implementation.Modules.PowerMonitoring.Messages;
using System;
using System.Threading;

namespace ServiceLibrary.Implementation.Modules.PowerMonitoring
{
    public sealed class PowerTransitionCoordinator : IPowerTransitionCoordinator, IDisposable
    {
        // Entry (506) and exit (507) events arrive back to back while the system advances within a
        // standby phase; a resume only counts when nothing re-enters standby inside this window
        public static readonly TimeSpan PHASE_TRANSITION_WINDOW = TimeSpan.FromSeconds(5);

        // The two sources can report the same resume with seconds between them: a near-simultaneous
        // one is treated as a duplicate, while an independent event reports a fresh suspend before
        // resuming and is allowed
        public static readonly TimeSpan RESUME_DEDUPLICATION_WINDOW = TimeSpan.FromSeconds(60);

        private readonly IMetaPubSub _metaPubSub;
        private readonly TimeProvider _timeProvider;
        private readonly ILogger<PowerTransitionCoordinator> _logger;
        private readonly object _lock = new object();

        /// <summary>
        /// True between a published suspend and the next published resume; guards against double
        /// suspends.
        /// </summary>
        private bool _isSuspended;
        /// <summary>
        /// UTC time of the last published resume, compared against RESUME_DEDUPLICATION_WINDOW.
        /// </summary>
        private DateTimeOffset? _lastResumeAt;

        /// <summary>
        /// At most one pending exit exists; _pendingExitReason non-null marks it as live, even
        /// after the timer fired.
        /// </summary>
        private ITimer _pendingExitTimer;
        private string _pendingExitReason;
        private bool _isDisposed;

        public PowerTransitionCoordinator(IMetaPubSub metaPubSub,
            TimeProvider timeProvider,
            ILogger<PowerTransitionCoordinator> logger)
        {
            _metaPubSub = metaPubSub ?? throw new ArgumentNullException(nameof(metaPubSub));
            _timeProvider = timeProvider ?? throw new ArgumentNullException(nameof(timeProvider));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        public void ReportSystemEventsSuspend()
        {
            _logger.LogInformation("SystemEvents reported suspend");
            HandleSuspend(PowerEventSource.SystemEvents);
        }

        public void ReportSystemEventsResume()
        {
            _logger.LogInformation("SystemEvents reported resume");

            bool shouldPublish;
            lock (_lock)
            {
                // A SystemEvents resume supersedes any pending 507 so the same wake is not
                // published again when the timer fires.
                CancelPendingExit();
                shouldPublish = TryEnterAwake(PowerEventSource.SystemEvents);
            }

            // Publishing happens outside the lock so subscribers cannot deadlock against new power
            // reports.
            if (shouldPublish)
            {
                Publish(new SystemResumeMessage(_timeProvider.GetLocalNow(), PowerEventSource.SystemEvents));
            }
        }

        public void ReportModernStandbyEntered(string reason)
        {
            lock (_lock)
            {
                // A phase change, not a sleep: 506 arriving right after 507 (cause changed) or
                // while a previous exit is still pending both resolve to no standby transition
                var pendingExitReason = _pendingExitReason;
                if (pendingExitReason != null)
                {
                    CancelPendingExit();
                    _logger.LogInformation("Kernel-Power 506 (entering Modern Standby), reason: {EntryReason}, " +
                        "followed 507 (reason: {ExitReason}) within {Window}; ignored as a standby phase transition",
                        reason, pendingExitReason, PHASE_TRANSITION_WINDOW);
                    return;
                }
            }

            _logger.LogInformation("Kernel-Power 506 (entering Modern Standby), reason: {Reason}", reason);
            HandleSuspend(PowerEventSource.ModernStandby);
        }

        public void ReportModernStandbyExited(string reason)
        {
            _logger.LogInformation("Kernel-Power 507 (exiting Modern Standby), reason: {Reason}; " +
                "resume follows unless standby is re-entered within {Window}", reason, PHASE_TRANSITION_WINDOW);

            lock (_lock)
            {
                // No timer is created after Dispose, so no resume is published once the
                // coordinator is disposed.
                if (_isDisposed)
                {
                    return;
                }

                // A repeated 507 restarts the window and keeps only the newest reason.
                CancelPendingExit();
                _pendingExitReason = reason;
                // One-shot timer: infinite period, fires once after PHASE_TRANSITION_WINDOW, e.g.
                // 507 at 10:00:00 resumes at 10:00:05 unless 506 arrives first.
                _pendingExitTimer = _timeProvider.CreateTimer(_ => OnPhaseTransitionWindowElapsed(),
                    null, PHASE_TRANSITION_WINDOW, Timeout.InfiniteTimeSpan);
            }
        }

        public void Dispose()
        {
            lock (_lock)
            {
                _isDisposed = true;
                CancelPendingExit();
            }
        }

        private void OnPhaseTransitionWindowElapsed()
        {
            bool shouldPublish;
            lock (_lock)
            {
                // Checking the reason, not the timer, detects cancellation because
                // CancelPendingExit clears both together.
                if (_pendingExitReason == null)
                {
                    // Cancelled meanwhile - 506 won the race for the lock after the timer expired
                    return;
                }

                CancelPendingExit();
                shouldPublish = TryEnterAwake(PowerEventSource.ModernStandby);
            }

            if (shouldPublish)
            {
                Publish(new SystemResumeMessage(_timeProvider.GetLocalNow(), PowerEventSource.ModernStandby));
            }
        }

        private void HandleSuspend(PowerEventSource source)
        {
            lock (_lock)
            {
                // Any suspend drops a pending exit: the system is going back down, so that wake
                // never completed.
                CancelPendingExit();

                // The same suspend can come both via SystemEvents and via Kernel-Power
                if (_isSuspended)
                {
                    _logger.LogInformation("Suspend from {Source} ignored: the system is already suspended", source);
                    return;
                }

                _isSuspended = true;
            }

            Publish(new SystemSuspendMessage(_timeProvider.GetLocalNow(), source));
        }

        // Returns whether the resume is genuine and should be published
        private bool TryEnterAwake(PowerEventSource source)
        {
            var now = _timeProvider.GetUtcNow();

            // A resume while awake means the other source reporting the same transition
            if (!_isSuspended && _lastResumeAt.HasValue && now - _lastResumeAt.Value < RESUME_DEDUPLICATION_WINDOW)
            {
                _logger.LogInformation("Resume from {Source} ignored: a resume was published {Elapsed} ago with no suspend since",
                    source, now - _lastResumeAt.Value);
                return false;
            }

            _isSuspended = false;
            // Recorded only for published resumes, so a suppressed duplicate never extends the
            // window.
            _lastResumeAt = now;
            return true;
        }

        private void CancelPendingExit()
        {
            _pendingExitTimer?.Dispose();
            _pendingExitTimer = null;
            _pendingExitReason = null;
        }

        private void Publish(SystemSuspendMessage message)
        {
            _logger.LogInformation("Publishing suspend from {Source}", message.Source);
            _metaPubSub.SafePublish(message, _logger);
        }

        private void Publish(SystemResumeMessage message)
        {
            _logger.LogInformation("Publishing resume from {Source}", message.Source);
            _metaPubSub.SafePublish(message, _logger);
        }
    }
}
