/*
 * Records workstation audit events from two sources: session switches (logon, unlock, lock,
 * logoff) and pub/sub messages for failed unlocks, hardware vault authentication results and
 * ready-made audit events. Each path builds a WorkstationEventRequest through the event factory
 * and hands it to Persist, which saves it to the store. A cause provider carries the reason for
 * the next console action between handlers. OnRecordCause stores that reason. ResolveCause, the
 * failed-unlock handler and a console disconnect each take it back out through Consume. The
 * constructor wires every handler and then starts the sender, and Dispose detaches the two session
 * event handlers.
 */
using System;
using System.Threading.Tasks;
using SolriRio.Common;
using SolriRio.Common.Audit;
using SolriRio.Common.PubSubMessages.Audit;
using SolriRio.Common.Utils;
using Meta.Lib.Modules.PubSub;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using ServiceLibrary.Implementation.Modules.Audit.Messages;
using ServiceLibrary.Implementation.WorkstationSession;

namespace ServiceLibrary.Implementation.Modules.Audit
{
    internal sealed class AuditModule : IDisposable
    {
        readonly ISessionSwitchMonitor _sessionSwitchMonitor;
        readonly IConsoleSessionMonitor _consoleSessionMonitor;
        readonly SessionUserCache _sessionUsers;
        readonly IEventStore _store;
        readonly IEventFactory _factory;
        readonly IWorkstationActionCauseProvider _causeProvider;
        readonly IEventSender _sender;
        readonly ILogger<AuditModule> _logger;

        public AuditModule(
            ISessionSwitchMonitor sessionSwitchMonitor,
            IConsoleSessionMonitor consoleSessionMonitor,
            SessionUserCache sessionUsers,
            IMetaPubSub metaPubSub,
            IEventStore store,
            IEventFactory factory,
            IWorkstationActionCauseProvider causeProvider,
            IEventSender sender,
            ILogger<AuditModule> logger)
        {
            _sessionSwitchMonitor = sessionSwitchMonitor ?? throw new ArgumentNullException(nameof(sessionSwitchMonitor));
            _consoleSessionMonitor = consoleSessionMonitor ?? throw new ArgumentNullException(nameof(consoleSessionMonitor));
            _sessionUsers = sessionUsers ?? throw new ArgumentNullException(nameof(sessionUsers));
            _store = store ?? throw new ArgumentNullException(nameof(store));
            _factory = factory ?? throw new ArgumentNullException(nameof(factory));
            _causeProvider = causeProvider ?? throw new ArgumentNullException(nameof(causeProvider));
            _sender = sender ?? throw new ArgumentNullException(nameof(sender));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            // The pub/sub instance is only checked here and not kept, because it is needed only
            // for the subscriptions made in this constructor.
            ArgumentNullException.ThrowIfNull(metaPubSub, nameof(metaPubSub));

            // These two handlers are the only ones Dispose detaches; the pub/sub subscriptions
            // below stay in place.
            _sessionSwitchMonitor.SessionSwitch += OnSessionSwitch;
            _consoleSessionMonitor.SessionSwitch += OnConsoleSessionSwitch;

            metaPubSub.Subscribe<RecordWorkstationActionCauseMessage>(
                MetaPubSubUtils.GetSafeHandler<RecordWorkstationActionCauseMessage>(OnRecordCause, _logger));
            metaPubSub.Subscribe<WorkstationUnlockFailedMessage>(
                MetaPubSubUtils.GetSafeHandler<WorkstationUnlockFailedMessage>(OnWorkstationUnlockFailed, _logger));
            metaPubSub.Subscribe<HardwareVaultAuthenticationResultMessage>(
                MetaPubSubUtils.GetSafeHandler<HardwareVaultAuthenticationResultMessage>(OnHardwareVaultAuthentication, _logger));
            metaPubSub.Subscribe<WorkstationAuditEventMessage>(
                MetaPubSubUtils.GetSafeHandler<WorkstationAuditEventMessage>(OnAuditEvent, _logger));

            // The sender is started only after every handler is attached; nothing else in this
            // class touches it.
            _sender.Start();
        }

        // Logon, unlock, lock and logoff are captured here from the session switch hook;
        // the session's user is resolved from the cache and forgotten once the session logs off.
        void OnSessionSwitch(object sender, SessionChange change)
        {
            // The user is resolved before the switch is handled, so the logoff case still gets the
            // name before Forget drops it from the cache.
            string userSession = _sessionUsers.Resolve(change.SessionId);

            switch (change.Reason)
            {
                case SessionSwitchReason.SessionLogon:
                    CaptureFromCause("workstation_logged_on", ResolveCause(change.SessionId), userSession);
                    break;

                case SessionSwitchReason.SessionUnlock:
                    CaptureFromCause("workstation_unlock_success", ResolveCause(change.SessionId), userSession);
                    break;

                case SessionSwitchReason.SessionLock:
                    CaptureFromCause("workstation_locked", ResolveCause(change.SessionId), userSession);
                    break;

                case SessionSwitchReason.SessionLogoff:
                    // Logoff is always labelled user initiated and does not call Consume, so any
                    // recorded cause is left for a later console action.
                    CaptureFromCause("workstation_logged_off", WorkstationActionCause.UserInitiated, userSession);
                    // Forget runs after the event is captured, because capturing needs the
                    // resolved user.
                    _sessionUsers.Forget(change.SessionId);
                    break;
            }
        }

        // A cause recorded for the console session must not outlive it: consuming it on an
        // unlock that never arrives would mislabel a later unlock.
        void OnConsoleSessionSwitch(object sender, SessionSwitchReason reason)
        {
            // Every other console reason returns here and leaves the recorded cause untouched.
            if (reason != SessionSwitchReason.ConsoleDisconnect)
            {
                return;
            }

            var discarded = _causeProvider.Consume();
            if (discarded is not null)
            {
                _logger.LogInformation(
                    "The console session left the console unlocked; discarded the recorded cause {EventTrigger}.",
                    discarded.Trigger);
            }
        }

        Task OnRecordCause(RecordWorkstationActionCauseMessage message)
        {
            // The stored cause waits here until ResolveCause, a failed unlock or a console
            // disconnect consumes it.
            _causeProvider.Record(message.Cause);
            return Task.CompletedTask;
        }

        Task OnWorkstationUnlockFailed(WorkstationUnlockFailedMessage message)
        {
            // A failed unlock consumes the cause whatever session it came from. Without a cause,
            // Create's defaults give an empty trigger and null vault name and kind.
            var cause = _causeProvider.Consume();
            var workstationEvent = cause is null
                ? _factory.Create("workstation_unlock_failed")
                : _factory.Create("workstation_unlock_failed", cause.Trigger, cause.VaultName, cause.VaultKind);

            Persist(workstationEvent);
            return Task.CompletedTask;
        }

        Task OnHardwareVaultAuthentication(HardwareVaultAuthenticationResultMessage message)
        {
            string eventType = message.Success
                ? "hardware_vault_authentication_success"
                : "hardware_vault_authentication_failed";

            // Vault authentication events never carry a trigger, and their vault kind is always
            // the fixed "hardware_vault".
            Persist(_factory.Create(eventType, string.Empty, message.VaultName, "hardware_vault"));
            return Task.CompletedTask;
        }

        Task OnAuditEvent(WorkstationAuditEventMessage message)
        {
            // Complete fills only the id, timestamp and user session that the incoming event
            // leaves empty; values the sender already set are kept.
            Persist(_factory.Complete(message.Event));
            return Task.CompletedTask;
        }

        // Only the console session reads — and consumes — the recorded cause; other
        // sessions, and a console session without a recorded cause, are user initiated.
        WorkstationActionCause ResolveCause(uint sessionId)
        {
            // Non-console sessions never call Consume, so a recorded cause survives their logon,
            // unlock or lock.
            if (!_consoleSessionMonitor.IsConsoleSession(sessionId))
            {
                return WorkstationActionCause.UserInitiated;
            }

            // A console session with no recorded cause (Consume returns null) falls back to
            // UserInitiated.
            return _causeProvider.Consume() ?? WorkstationActionCause.UserInitiated;
        }

        void CaptureFromCause(string eventType, WorkstationActionCause cause, string userSession) =>
            Persist(_factory.Complete(new WorkstationEventRequest
            {
                EventType = eventType,
                EventTrigger = cause.Trigger ?? string.Empty,
                VaultName = cause.VaultName,
                VaultKind = cause.VaultKind,
                UserSession = userSession
            }));

        /// <summary>
        /// Every exception from the store is caught and logged, so a failing save never escapes
        /// into the session switch hook or a pub/sub handler. The event is then lost and is not
        /// retried.
        /// </summary>
        void Persist(WorkstationEventRequest workstationEvent)
        {
            try
            {
                _store.Save(workstationEvent);
                _logger.LogInformation(
                    "Captured audit event {EventType} ({EventTrigger}).",
                    workstationEvent.EventType, workstationEvent.EventTrigger);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to persist audit event {EventType}.", workstationEvent.EventType);
            }
        }

        public void Dispose()
        {
            _sessionSwitchMonitor.SessionSwitch -= OnSessionSwitch;
            _consoleSessionMonitor.SessionSwitch -= OnConsoleSessionSwitch;
        }
    }
}
