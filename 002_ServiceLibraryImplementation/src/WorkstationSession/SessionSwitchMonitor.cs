using Microsoft.Win32;
using System;
using System.Runtime.Versioning;

namespace ServiceLibrary.Implementation.WorkstationSession
{
    /// <summary>
    /// Receives the session changes the service host is told about and raises them, with their
    /// session, to the monitors that watch them.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public sealed class SessionSwitchMonitor : ISessionSwitchMonitor, ISessionSwitchNotifier
    {
        public event EventHandler<SessionChange>? SessionSwitch;

        public void Notify(uint sessionId, SessionSwitchReason reason)
        {
            SessionSwitch?.Invoke(this, new SessionChange(sessionId, reason));
        }
    }
}
