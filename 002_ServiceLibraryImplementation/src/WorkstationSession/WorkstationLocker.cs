/*
 * Asks for the console session to be locked by publishing a LockWorkstationMessage. When an
 * unlocked console session exists, it also watches for that lock to happen. The pending session id
 * and its completion source are recorded under a lock, and disconnect, logoff or lock events from
 * the console monitor complete it. If neither that event nor a fresh Windows check confirms the
 * lock within the timeout, the session is disconnected instead. A repeat request for a session
 * that is already awaiting confirmation returns without publishing.
 */
using SolriRio.Common.PubSubMessages.ServiceProperties;
using SolriRio.Common.Utils;
using SolriRio.Common.Utils.WorkstationHelper;
using Meta.Lib.Modules.PubSub;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace ServiceLibrary.Implementation.WorkstationSession
{
    /// <summary>
    /// Requests the console sessions to be locked.
    /// https://learn.microsoft.com/en-us/windows/win32/api/winbase/nf-winbase-lockworkstation.
    /// https://stackoverflow.com/a/23397960.
    /// </summary>
    internal sealed class WorkstationLocker : IWorkstationLocker
    {
        /// <summary>
        /// Measured with _timeProvider rather than the system clock.
        /// </summary>
        static readonly TimeSpan ConfirmationTimeout = TimeSpan.FromSeconds(3);

        readonly IMetaPubSub _metaPubSub;
        readonly IConsoleSessionMonitor _consoleSessionMonitor;
        readonly IWorkstationHelper _workstationHelper;
        readonly TimeProvider _timeProvider;
        readonly ILogger<WorkstationLocker> _logger;
        readonly object _sync = new object();

        /// <summary>
        /// The session and completion source of the lock that awaits confirmation; both are set and
        /// cleared together under _sync.
        /// </summary>
        uint? _pendingSessionId;
        TaskCompletionSource? _pendingConfirmation;

        public WorkstationLocker(
            IMetaPubSub metaPubSub,
            IConsoleSessionMonitor consoleSessionMonitor,
            IWorkstationHelper workstationHelper,
            TimeProvider timeProvider,
            ILogger<WorkstationLocker> logger)
        {
            _metaPubSub = metaPubSub ?? throw new ArgumentNullException(nameof(metaPubSub));
            _consoleSessionMonitor = consoleSessionMonitor ?? throw new ArgumentNullException(nameof(consoleSessionMonitor));
            _workstationHelper = workstationHelper ?? throw new ArgumentNullException(nameof(workstationHelper));
            _timeProvider = timeProvider ?? throw new ArgumentNullException(nameof(timeProvider));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));

            _consoleSessionMonitor.SessionSwitch += OnConsoleSessionSwitch;
        }

        public Task RequestLockAsync()
        {
            // The ensure task is discarded, so the wait and any disconnect run on their own;
            // failures are logged inside EnsureLockedAsync.
            RequestLockAndEnsure();
            return Task.CompletedTask;
        }

        internal Task RequestLockAndEnsure()
        {
            TaskCompletionSource? confirmation = null;
            // Read only when a confirmation is created, so the 0 is never used.
            uint consoleSessionId = 0;

            // A locked or absent console session still gets the message published, but no wait is
            // started.
            if (_workstationHelper.GetConsoleSessionId() is uint id)
            {
                if (!_workstationHelper.IsConsoleSessionLocked())
                {
                    consoleSessionId = id;

                    lock (_sync)
                    {
                        if (_pendingSessionId == consoleSessionId)
                        {
                            _logger.LogInformation("A lock of console session {SessionId} is already waiting for its confirmation.", consoleSessionId);
                            return Task.CompletedTask;
                        }

                        // RunContinuationsAsynchronously stops EnsureLockedAsync from resuming
                        // inline inside TrySetResult, which runs while _sync is held.
                        confirmation = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

                        _pendingSessionId = consoleSessionId;
                        _pendingConfirmation = confirmation;
                    }
                }
            }

            // The pending entry and the wait exist before publishing, so a lock event that follows
            // the publish quickly still finds them.
            var ensure = confirmation is null
                ? Task.CompletedTask
                : EnsureLockedAsync(consoleSessionId, confirmation);

            MetaPubSubUtils.SafePublish(_metaPubSub, new LockWorkstationMessage(), _logger);

            return ensure;
        }

        async Task EnsureLockedAsync(uint sessionId, TaskCompletionSource confirmation)
        {
            try
            {
                // Windows is asked only if the delay wins. Example: no event within 3 seconds, but
                // the session is locked by then; IsConfirmedByWindows returns true and nothing is
                // disconnected.
                if (await Task.WhenAny(confirmation.Task, Task.Delay(ConfirmationTimeout, _timeProvider)) == confirmation.Task ||
                    IsConfirmedByWindows(sessionId))
                {
                    return; // Locked by a desktop app.
                }

                _logger.LogWarning("No desktop app locked console session {SessionId} within {Timeout}; disconnecting the session.", sessionId, ConfirmationTimeout);

                if (!_workstationHelper.DisconnectSession(sessionId))
                    _logger.LogError("Windows refused to disconnect console session {SessionId}.", sessionId);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Ensuring the lock of console session {SessionId} failed.", sessionId);
            }
            finally
            {
                lock (_sync)
                {
                    // The entry is cleared only if it still belongs to this wait, since a request
                    // for a different session may have replaced it.
                    if (_pendingConfirmation == confirmation)
                    {
                        _pendingSessionId = null;
                        _pendingConfirmation = null;
                    }
                }
            }
        }

        bool IsConfirmedByWindows(uint sessionId)
        {
            // A different console session, or none, also counts as confirmed, because the session
            // to lock is no longer at the console.
            return _workstationHelper.GetConsoleSessionId() != sessionId || _workstationHelper.IsConsoleSessionLocked();
        }

        void OnConsoleSessionSwitch(object? sender, SessionSwitchReason reason)
        {
            // Connect, logon and unlock leave the wait running.
            if (reason != SessionSwitchReason.ConsoleDisconnect && reason != SessionSwitchReason.SessionLogoff && reason != SessionSwitchReason.SessionLock)
                return;

            // The event carries no session id, so whichever wait is pending is completed.
            lock (_sync)
                _pendingConfirmation?.TrySetResult();
        }

        public void Dispose()
        {
            _consoleSessionMonitor.SessionSwitch -= OnConsoleSessionSwitch;
        }
    }
}
