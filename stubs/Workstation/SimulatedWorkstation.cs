// Stand-in for the Windows workstation behind 008's IWorkstationHelper (on Windows: 002's
// ServiceLibrary.Implementation.Utils.WorkstationHelper over WTS, the process token, GetUserNameEx,
// the Entra join information and WMI's Win32_Tpm). A run drives its sessions (logon, lock, unlock,
// disconnect, logoff); every answer is computed from that state, and each change raises the session change
// Windows would send the service, for the launcher to pass on.
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using SolriRio.Common.Utils.WorkstationHelper;

namespace Workstation
{
    /// <summary>
    /// Session 0 holds the services and no user. One session is at the console at a time; at start it
    /// is session 1, showing the logon screen. As on Windows, a session counts as locked unless it has
    /// a user, is at the console and was not locked: a disconnected session counts as locked and stays
    /// so until its user unlocks it, which brings it back to the console.
    /// </summary>
    public sealed class SimulatedWorkstation : IWorkstationHelper
    {
        const string NoUserName = "SYSTEM";

        sealed class Session
        {
            public string? UserName { get; set; }
            public string Domain { get; set; } = "";
            public UnlockAccountType AccountType { get; set; }
            public string UserPrincipalName { get; set; } = "";
            public bool IsLocked { get; set; }
        }

        readonly object _sync = new();
        readonly Dictionary<uint, Session> _sessions = new() { [0] = new Session(), [1] = new Session() };
        uint _nextSessionId = 2;
        uint? _consoleSessionId = 1;

        /// <summary>
        /// Raised after each change, in the order Windows reports them (session id, reason), outside
        /// the workstation's lock.
        /// </summary>
        public event Action<uint, SessionSwitchReason>? SessionChanged;

        /// <summary>The session this program runs in: 0 for the service (user SYSTEM), a user's session for the desktop client.</summary>
        public uint CurrentSessionId { get; set; }
        /// <summary>The DNS name of the domain the machine is joined to; empty when it is not joined.</summary>
        public string DnsDomain { get; set; } = "";
        /// <summary>The Entra ID tenant the machine is joined to; empty when it is not joined.</summary>
        public string TenantId { get; set; } = "";
        /// <summary>A ready TPM 2.0 (the software TPM of stubs/Tpm2Lib) unless the run says otherwise.</summary>
        public TpmState Tpm { get; set; } = new TpmState(true, new Version(2, 0), true, true, true);

        /// <summary>
        /// A user logs on at the console, into the logon screen's session; a user already at the
        /// console is disconnected first (switch user). Returns the user's session id.
        /// </summary>
        public uint Logon(string userName, string domain, UnlockAccountType accountType, string userPrincipalName = "")
        {
            var changes = new List<(uint, SessionSwitchReason)>();
            uint id;
            lock (_sync)
            {
                if (_consoleSessionId is not uint console || _sessions[console].UserName is not null)
                    console = LeaveConsole(changes);

                _sessions[console] = new Session { UserName = userName, Domain = domain, AccountType = accountType, UserPrincipalName = userPrincipalName };
                changes.Add((console, SessionSwitchReason.SessionLogon));
                id = console;
            }
            Raise(changes);
            return id;
        }

        public void Lock(uint sessionId)
        {
            var changes = new List<(uint, SessionSwitchReason)>();
            lock (_sync)
            {
                if (IsLocked(sessionId))
                    return;

                _sessions[sessionId].IsLocked = true;
                changes.Add((sessionId, SessionSwitchReason.SessionLock));
            }
            Raise(changes);
        }

        /// <summary>
        /// The session's user unlocks it at the console; a disconnected session comes back to the
        /// console first, and the session that was there leaves it.
        /// </summary>
        public void Unlock(uint sessionId)
        {
            var changes = new List<(uint, SessionSwitchReason)>();
            lock (_sync)
            {
                if (!_sessions.TryGetValue(sessionId, out var session) || session.UserName is null)
                    throw new InvalidOperationException($"Session {sessionId} has no user to unlock it.");
                if (!IsLocked(sessionId))
                    return;

                if (_consoleSessionId != sessionId)
                {
                    uint? previous = _consoleSessionId;
                    Disconnect(changes);
                    if (previous is uint id && _sessions[id].UserName is null)
                        _sessions.Remove(id);       // the logon screen's session ends

                    _consoleSessionId = sessionId;
                    changes.Add((sessionId, SessionSwitchReason.ConsoleConnect));
                }

                session.IsLocked = false;
                changes.Add((sessionId, SessionSwitchReason.SessionUnlock));
            }
            Raise(changes);
        }

        /// <summary>The session's user logs off: the session ends, and at the console a new logon screen session takes its place.</summary>
        public void Logoff(uint sessionId)
        {
            var changes = new List<(uint, SessionSwitchReason)>();
            lock (_sync)
            {
                if (!_sessions.TryGetValue(sessionId, out var session) || session.UserName is null)
                    throw new InvalidOperationException($"Session {sessionId} has no user to log off.");

                changes.Add((sessionId, SessionSwitchReason.SessionLogoff));
                if (_consoleSessionId == sessionId)
                    LeaveConsole(changes);
                _sessions.Remove(sessionId);
            }
            Raise(changes);
        }

        /// <summary>A console session leaves for a new logon screen session; false for an unknown session.</summary>
        public bool DisconnectSession(uint sessionId)
        {
            var changes = new List<(uint, SessionSwitchReason)>();
            lock (_sync)
            {
                if (!_sessions.TryGetValue(sessionId, out var session))
                    return false;

                session.IsLocked = true;
                if (_consoleSessionId == sessionId)
                    LeaveConsole(changes);
            }
            Raise(changes);
            return true;
        }

        public uint GetSessionId() => CurrentSessionId;

        public uint? GetConsoleSessionId()
        {
            lock (_sync)
                return _consoleSessionId;
        }

        public IReadOnlyList<uint> GetSessionIds()
        {
            lock (_sync)
                return _sessions.Keys.ToList();
        }

        public string GetSessionName(uint sessionId)
        {
            lock (_sync)
                return _sessions.TryGetValue(sessionId, out var session) ? session.UserName ?? NoUserName : NoUserName;
        }

        public string GetCurrentSessionName() => GetSessionName(CurrentSessionId);

        public bool IsCurrentSessionLocked()
        {
            lock (_sync)
                return IsLocked(CurrentSessionId);
        }

        public bool IsConsoleSessionLocked()
        {
            lock (_sync)
                return _consoleSessionId is not uint id || IsLocked(id);
        }

        /// <summary>Only the console session can be active here (no remote sessions).</summary>
        public bool IsActiveSessionLocked() => IsConsoleSessionLocked();

        public string GetCurrentUserName() => GetCurrentSessionName();

        public UnlockAccountType GetCurrentUserAccountType()
        {
            lock (_sync)
                return CurrentUser()?.AccountType ?? UnlockAccountType.None;
        }

        public string GetFullDomainName() => DnsDomain;

        public string GetUserPrincipalName(ILogger logger)
        {
            string upn;
            lock (_sync)
                upn = CurrentUser()?.UserPrincipalName ?? "";

            if (upn.Length == 0)
                logger?.LogWarning("Windows gave no user principal name for {UserName}.", GetCurrentUserName());
            return upn;
        }

        public string GetTenantId() => TenantId;

        public TpmState GetTpmState() => Tpm;

        /// <summary>The target names the current user as "user", "DOMAIN\user" or by the user principal name.</summary>
        public bool IsIntendedForCurrentUser(string targetUserName)
        {
            lock (_sync)
            {
                var user = CurrentUser();
                string target = targetUserName?.Trim() ?? "";
                return user is not null && target.Length > 0 &&
                    (Same(target, user.UserName) || Same(target, user.Domain + "\\" + user.UserName) || Same(target, user.UserPrincipalName));
            }
        }

        static bool Same(string a, string? b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        Session? CurrentUser()
        {
            return _sessions.TryGetValue(CurrentSessionId, out var session) && session.UserName is not null ? session : null;
        }

        bool IsLocked(uint sessionId)
        {
            return !_sessions.TryGetValue(sessionId, out var session) || session.UserName is null ||
                _consoleSessionId != sessionId || session.IsLocked;
        }

        /// <summary>The console's session leaves it, locked, and a new logon screen session takes the console.</summary>
        uint LeaveConsole(List<(uint, SessionSwitchReason)> changes)
        {
            Disconnect(changes);

            uint id = _nextSessionId++;
            _sessions[id] = new Session();
            _consoleSessionId = id;
            changes.Add((id, SessionSwitchReason.ConsoleConnect));
            return id;
        }

        void Disconnect(List<(uint, SessionSwitchReason)> changes)
        {
            if (_consoleSessionId is not uint console)
                return;

            _sessions[console].IsLocked = true;
            _consoleSessionId = null;
            changes.Add((console, SessionSwitchReason.ConsoleDisconnect));
        }

        void Raise(List<(uint SessionId, SessionSwitchReason Reason)> changes)
        {
            foreach (var change in changes)
                SessionChanged?.Invoke(change.SessionId, change.Reason);
        }
    }
}
