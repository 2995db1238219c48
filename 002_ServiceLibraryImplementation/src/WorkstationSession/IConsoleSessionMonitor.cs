using Microsoft.Win32;
using System;
using System.Runtime.Versioning;

namespace ServiceLibrary.Implementation.WorkstationSession
{
    [SupportedOSPlatform("windows")]
    public interface IConsoleSessionMonitor
    {
        /// <summary>
        /// The event raises the bare reason with no session id; a handler uses IsConsoleSession to
        /// decide whether it concerns the console.
        /// </summary>
        event EventHandler<SessionSwitchReason>? SessionSwitch;

        /// <summary>
        /// Whether <paramref name="sessionId"/> is the console session. Asked by a broadcast that arrived
        /// with no session attached, which for SessionLock and SessionUnlock says nothing about which
        /// session they were for - acting on one then would file the workstation as locked over a
        /// background session, or as signed in when someone else is sitting at the console
        /// </summary>
        bool IsConsoleSession(uint sessionId);
    }
}
