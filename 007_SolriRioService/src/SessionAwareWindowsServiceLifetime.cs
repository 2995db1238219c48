using SolriRio.Common.Utils.WorkstationHelper;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using ServiceLibrary.Implementation.WorkstationSession;
using System;
using System.ServiceProcess;

namespace SolriRio.Service
{
    /// <summary>
    /// The Windows-service <see cref="IHostLifetime"/> for Service.Win.
    ///
    /// Extends <see cref="WindowsServiceLifetime"/>: its only override passes an SCM
    /// session change, with its session id and <see cref="SessionChangeReason"/>,
    /// on to the <see cref="ISessionSwitchNotifier"/>.
    ///
    /// Registered as the host's <see cref="IHostLifetime"/> (Service.Win
    /// Program.cs), replacing the default one.
    /// </summary>
    public sealed class SessionAwareWindowsServiceLifetime : WindowsServiceLifetime
    {
        private readonly ISessionSwitchNotifier _notifier;
        private readonly IWorkstationHelper _workstationHelper;
        private readonly ILogger<SessionAwareWindowsServiceLifetime> _logger;

        /// <summary>
        /// Everything the base lifetime needs is passed straight through. Only the notifier and the
        /// workstation helper are added here.
        /// </summary>
        public SessionAwareWindowsServiceLifetime(
            IHostEnvironment environment,
            IHostApplicationLifetime applicationLifetime,
            ILoggerFactory loggerFactory,
            IOptions<HostOptions> optionsAccessor,
            IOptions<WindowsServiceLifetimeOptions> windowsServiceOptionsAccessor,
            ISessionSwitchNotifier notifier,
            IWorkstationHelper workstationHelper)
            : base(environment, applicationLifetime, loggerFactory, optionsAccessor, windowsServiceOptionsAccessor)
        {
            _notifier = notifier;
            _workstationHelper = workstationHelper;
            _logger = loggerFactory.CreateLogger<SessionAwareWindowsServiceLifetime>();
            // CanHandleSessionChangeEvent must be true for the SCM to deliver
            // session change notifications at all — without this flag the override
            // sits unused.
            CanHandleSessionChangeEvent = true;
        }

        protected override void OnSessionChange(SessionChangeDescription changeDescription)
        {
            // The base handling runs first. The notification below follows only after the event
            // has been logged.
            base.OnSessionChange(changeDescription);
            LogSessionChange(changeDescription);
            // The SCM gives the session id as an int, while the notifier takes it as a uint; its
            // SessionChangeReason has the same numbers as SessionSwitchReason.
            _notifier.Notify((uint)changeDescription.SessionId, (Microsoft.Win32.SessionSwitchReason)changeDescription.Reason);
        }

        private void LogSessionChange(SessionChangeDescription changeDescription)
        {
            // Diagnostic only — the notification is distributed regardless, so a
            // failure of the WTS query below must not skip it.
            try
            {
                _logger.LogInformation(
                    "SCM session change: {Reason}, session {SessionId} ({UserName}), console session {ConsoleSessionId}.",
                    changeDescription.Reason,
                    changeDescription.SessionId,
                    _workstationHelper.GetSessionName((uint)changeDescription.SessionId),
                    _workstationHelper.GetConsoleSessionId() is uint consoleSessionId
                        ? consoleSessionId.ToString()
                        : "none");
            }
            catch (Exception ex)
            {
                // Only the reason and the id are known here, so the session name and console id
                // are left out.
                _logger.LogWarning(ex, "SCM session change: {Reason}, session {SessionId}; the session could not be described.",
                    changeDescription.Reason, changeDescription.SessionId);
            }
        }
    }
}
