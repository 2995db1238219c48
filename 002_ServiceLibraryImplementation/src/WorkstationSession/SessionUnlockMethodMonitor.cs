/*
 * Reports how the current session was unlocked. A pub/sub message about a mobile unlock stores
 * whether that unlock was passwordless. A lock or logoff on any session discards the stored
 * result. GetUnlockMethodAsync maps the stored result to a SessionSwitchSubject and returns Manual
 * when nothing is stored.
 */
using SolriRio.Common.Utils;
using Meta.Lib.Modules.PubSub;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using ServiceLibrary.Implementation.WorkstationSession.Enums;
using System;
using System.Threading.Tasks;

namespace ServiceLibrary.Implementation.WorkstationSession
{
    class SessionUnlockMethodMonitor
    {
        private readonly IMetaPubSub _metaPubSub;
        private readonly ILogger<SessionUnlockMethodMonitor> _log;
        /// <summary>
        /// Null means no mobile unlock has been reported since the last lock or logoff.
        /// </summary>
        private WorkstationUnlockByPhoneResult _unlockByPhoneResult;

        public SessionUnlockMethodMonitor(IMetaPubSub metaPubSub,
            ILogger<SessionUnlockMethodMonitor> log)
        {
            _metaPubSub = metaPubSub;
            _log = log;

            SessionSwitchMonitor.SessionSwitch += SessionSwitchMonitor_SessionSwitch;

            _metaPubSub.Subscribe<PubSubMessages.WorkstationUnlockByMobilePerformedMessage>(
                MetaPubSubUtils.GetSafeHandler<PubSubMessages.WorkstationUnlockByMobilePerformedMessage>(OnWorkstationUnlockByMobilePerformed, null), null);
        }

        void SessionSwitchMonitor_SessionSwitch(int sessionId, SessionSwitchReason reason)
        {
            // Only lock and logoff clear the result, so the result from a mobile unlock survives
            // until the session is next locked or logged off.
            if (reason == SessionSwitchReason.SessionLogoff || reason == SessionSwitchReason.SessionLock)
            {
                _unlockByPhoneResult = null;
            }
        }

        private Task OnWorkstationUnlockByMobilePerformed(PubSubMessages.WorkstationUnlockByMobilePerformedMessage message)
        {
            _unlockByPhoneResult = new WorkstationUnlockByPhoneResult() { IsPasswordless = message.IsPasswordless };
            _log.LogInformation("Workstation unlock by mobile was performed");

            return Task.CompletedTask;
        }

        public SessionSwitchSubject GetUnlockMethodAsync()
        {
            if (_unlockByPhoneResult != null)
            {
                // A passwordless message gives MobilePasswordless; a message with IsPasswordless
                // false gives MobilePasswordBased; no message gives Manual.
                if (_unlockByPhoneResult.IsPasswordless == false)
                {
                    return SessionSwitchSubject.MobilePasswordBased;
                }
                else
                {
                    return SessionSwitchSubject.MobilePasswordless;
                }
            }
            return SessionSwitchSubject.Manual;
        }
    }
}
