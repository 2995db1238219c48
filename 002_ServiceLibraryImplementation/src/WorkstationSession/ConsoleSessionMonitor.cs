/*
 * Narrows session-switch events from an underlying monitor to those of the session at the physical
 * console. It tracks that session's id and whether it is unlocked, and both are read and changed
 * under one lock. Connect and disconnect events move tracking onto or off a session. Logon,
 * logoff, lock and unlock of an untracked session cause a fresh query to Windows, and the event is
 * passed on or dropped depending on the answer. When tracking leaves an unlocked session without a
 * disconnect, a ConsoleDisconnect is raised before the new session's event. Subscribers are
 * invoked while the lock is held.
 */
using SolriRio.Common.Utils.WorkstationHelper;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace ServiceLibrary.Implementation.WorkstationSession
{
    /// <summary>
    /// The session on the physical console.
    /// Wraps <see cref="ISessionSwitchMonitor"/> and passes on only the session switches
    /// of the session that is at the console, re-checking with Windows when an event
    /// names a session other than the one tracked.
    ///
    /// https://learn.microsoft.com/en-us/windows/win32/loginapplications/what-is-a-session.
    /// </summary>
    internal sealed class ConsoleSessionMonitor : IConsoleSessionMonitor
    {
        readonly ISessionSwitchMonitor _sessionSwitchMonitor;
        readonly IWorkstationHelper _workstationHelper;
        readonly ILogger<ConsoleSessionMonitor> _logger;
        readonly object _sync = new object();

        /// <summary>
        /// Null when no session is known to be at the console, either after its disconnect or when
        /// Windows reported none at construction.
        /// </summary>
        uint? _consoleSessionId;
        /// <summary>
        /// True only while the tracked console session is taken to be unlocked; it decides whether
        /// a disconnect is passed on.
        /// </summary>
        bool _isUnlocked;

        public event EventHandler<SessionSwitchReason>? SessionSwitch;

        public ConsoleSessionMonitor(
            ISessionSwitchMonitor sessionSwitchMonitor,
            IWorkstationHelper workstationHelper,
            ILogger<ConsoleSessionMonitor> logger)
        {
            _sessionSwitchMonitor = sessionSwitchMonitor ?? throw new ArgumentNullException(nameof(sessionSwitchMonitor));
            _workstationHelper = workstationHelper ?? throw new ArgumentNullException(nameof(workstationHelper));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));

            _consoleSessionId = _workstationHelper.GetConsoleSessionId();
            // With no console session the lock state is not queried, and the console counts as
            // locked.
            _isUnlocked = _consoleSessionId is uint id && !_workstationHelper.IsConsoleSessionLocked();

            _logger.LogInformation("Console session at start: {SessionId} ({UserName}), {State}.",
                Describe(_consoleSessionId), NameOf(_consoleSessionId), _isUnlocked ? "unlocked" : "locked");

            // Subscribed last, so no handler runs before the initial state above is set.
            _sessionSwitchMonitor.SessionSwitch += OnSessionSwitch;
        }

        public bool IsConsoleSession(uint sessionId)
        {
            lock (_sync)
            {
                // Fast path on the tracked id; on a mismatch Windows is asked directly, outside
                // the lock, so a session the tracker missed still counts.
                if (_consoleSessionId == sessionId)
                    return true;
            }

            return _workstationHelper.GetConsoleSessionId() == sessionId;
        }

        void OnSessionSwitch(object? sender, SessionChange change)
        {
            lock (_sync)
            {
                // Remote connect, remote disconnect and other reasons match no case and are
                // dropped.
                switch (change.Reason)
                {
                    case SessionSwitchReason.ConsoleConnect: OnConsoleConnect(change.SessionId); break;
                    case SessionSwitchReason.ConsoleDisconnect: OnConsoleDisconnect(change.SessionId); break;
                    case SessionSwitchReason.SessionLogon:
                    case SessionSwitchReason.SessionLogoff:
                    case SessionSwitchReason.SessionLock:
                    case SessionSwitchReason.SessionUnlock: OnLifecycleSwitch(change); break;
                }
            }
        }

        void OnLifecycleSwitch(SessionChange change)
        {
            if (_consoleSessionId != change.SessionId)
            {
                // A change of the console session may have been missed; re-check with Windows.
                if (_workstationHelper.GetConsoleSessionId() != change.SessionId)
                {
                    _logger.LogInformation("Not passing on {Reason} of session {SessionId}: the console session is {ConsoleSessionId}.",
                        change.Reason, change.SessionId, Describe(_consoleSessionId));
                    return;
                }

                Adopt(change.SessionId);
            }

            // Logon and unlock mark the session unlocked, and logoff and lock mark it locked.
            // Example: tracked 1 is unlocked, SessionLock arrives for 2, and Windows reports 2 at
            // the console; Adopt raises ConsoleDisconnect for 1, then SessionLock is raised for 2.
            _isUnlocked = change.Reason == SessionSwitchReason.SessionLogon || change.Reason == SessionSwitchReason.SessionUnlock;
            Raise(change.Reason);
        }

        void OnConsoleDisconnect(uint sessionId)
        {
            if (_consoleSessionId != sessionId)
                return;

            var wasUnlocked = _isUnlocked;

            // Tracking is cleared before raising, so a handler asking IsConsoleSession for this id
            // falls through to Windows.
            _consoleSessionId = null;
            _isUnlocked = false;

            if (wasUnlocked)
            {
                _logger.LogInformation("Console session {SessionId} left the console unlocked; passing on its disconnect.", sessionId);
                Raise(SessionSwitchReason.ConsoleDisconnect);
            }
            else
            {
                _logger.LogInformation("Console session {SessionId} left the console locked; nothing to pass on.", sessionId);
            }
        }

        void OnConsoleConnect(uint sessionId)
        {
            // Adopting first flushes a disconnect for a previously tracked unlocked session.
            if (_consoleSessionId != sessionId)
                Adopt(sessionId);

            // The unlocked state comes from Windows rather than the event, and only while Windows
            // still places this session at the console; otherwise the connect stays locked and is
            // not passed on.
            _isUnlocked = _workstationHelper.GetConsoleSessionId() == sessionId && !_workstationHelper.IsConsoleSessionLocked();

            if (_isUnlocked)
            {
                _logger.LogInformation("Session {SessionId} arrived at the console unlocked; passing on its connect.", sessionId);
                Raise(SessionSwitchReason.ConsoleConnect);
            }
        }

        void Adopt(uint sessionId)
        {
            // Only an unlocked previous session yields a disconnect; Adopt never raises an event
            // for the new session.
            if (_consoleSessionId is uint oldSessionId)
            {
                if (_isUnlocked)
                {
                    _logger.LogInformation("The console moved from unlocked session {PreviousSessionId} without a disconnect; passing on a disconnect.", oldSessionId);

                    _isUnlocked = false;
                    Raise(SessionSwitchReason.ConsoleDisconnect);
                }
            }

            _consoleSessionId = sessionId;
            // The new session starts out locked; each caller sets the real state right afterwards.
            _isUnlocked = false;

            _logger.LogInformation("Console session is now {SessionId} ({UserName}).", sessionId, NameOf(sessionId));
        }

        void Raise(SessionSwitchReason reason)
        {
            SessionSwitch?.Invoke(this, reason);
        }

        static string Describe(uint? sessionId)
        {
            return sessionId?.ToString() ?? "none";
        }

        string NameOf(uint? sessionId)
        {
            return sessionId is uint id ? _workstationHelper.GetSessionName(id) : "none";
        }

        public void Dispose()
        {
            _sessionSwitchMonitor.SessionSwitch -= OnSessionSwitch;
        }
    }
}
