/*
 * Builds and completes audit event requests. Create sets the type, trigger and vault fields and
 * then hands the request to Complete. Complete fills in an event id, a local timestamp and the
 * console session's name only where they are still empty, so values set by the caller are kept.
 */
using System;
using SolriRio.Common.Audit;
using SolriRio.Common.Utils.WorkstationHelper;

namespace ServiceLibrary.Implementation.Modules.Audit
{
    /// <summary>
    /// Default <see cref="IEventFactory"/>. Event id, timestamp and session name are
    /// resolved here when the event does not carry them yet.
    /// </summary>
    public sealed class EventFactory : IEventFactory
    {
        readonly IWorkstationHelper _workstationHelper;
        readonly TimeProvider _timeProvider;

        public EventFactory(IWorkstationHelper workstationHelper, TimeProvider timeProvider)
        {
            _workstationHelper = workstationHelper;
            _timeProvider = timeProvider;
        }

        public WorkstationEventRequest Create(
            string eventType,
            string eventTrigger = "",
            string vaultName = null,
            string vaultKind = null)
        {
            var workstationEvent = new WorkstationEventRequest
            {
                EventType = eventType,
                EventTrigger = eventTrigger ?? string.Empty,
                VaultName = vaultName,
                VaultKind = vaultKind
            };

            return Complete(workstationEvent);
        }

        public WorkstationEventRequest Complete(WorkstationEventRequest workstationEvent)
        {
            ArgumentNullException.ThrowIfNull(workstationEvent, nameof(workstationEvent));

            // A new GUID string is assigned only when the id is null or empty.
            if (string.IsNullOrEmpty(workstationEvent.EventId))
            {
                workstationEvent.EventId = Guid.NewGuid().ToString();
            }

            // A timestamp still at its type's default counts as unset and gets the local time from
            // the TimeProvider.
            if (workstationEvent.Timestamp == default)
            {
                workstationEvent.Timestamp = _timeProvider.GetLocalNow();
            }

            // A session name already supplied, for example by AuditModule's user cache, wins over
            // the console session lookup.
            if (string.IsNullOrEmpty(workstationEvent.UserSession))
            {
                workstationEvent.UserSession = ResolveUserSession();
            }

            return workstationEvent;
        }

        string ResolveUserSession()
        {
            // When GetConsoleSessionId yields no uint (no console session), the session is
            // reported as "SYSTEM".
            if (_workstationHelper.GetConsoleSessionId() is not uint sessionId)
            {
                return "SYSTEM";
            }

            return _workstationHelper.GetSessionName(sessionId);
        }
    }
}
