using System.Diagnostics;
using Meta.Lib.Modules.PubSubPipe;
using Microsoft.Extensions.Logging;
using SolriRio.Common.PubSubMessages.ServiceProperties;
using SolriRio.Common.Utils;
using SolriRio.Common.Utils.WorkstationHelper;
using SolriRio.Helpers;
using SolriRio.Modules.PresenceHold;
using SolriRio.Windows;

namespace SolriRio.Modules.WorkstationRequests
{
    /// <summary>
    /// Listener for this process: locks the session when the service asks (LockWorkstationMessage; the
    /// service sees the lock as a session change and disconnects the session if none comes), and wakes
    /// the screen before a phone logon (ActivateScreenRequestMessage). Only the client in the console
    /// session acts; neither request has a reply.
    /// </summary>
    public sealed class WorkstationRequestListener : IWorkstationRequestListener
    {
        private readonly IPubSubPipeClient _pubSubPipeClient;
        private readonly IWorkstationHelper _workstationHelper;
        private readonly int _processSessionId;
        private readonly Func<bool> _lockWorkStation;
        private readonly Func<(uint Sent, int Expected)> _sendInput;
        private readonly ILogger<WorkstationRequestListener> _logger;

        public WorkstationRequestListener(
            IPubSubPipeClient pubSubPipeClient,
            IWorkstationHelper workstationHelper,
            ILogger<WorkstationRequestListener> logger)
            : this(pubSubPipeClient, workstationHelper, Process.GetCurrentProcess().SessionId,
                   NativeMethods.LockWorkStation, SessionInput.SendZeroMouseMove, logger)
        {
        }

        /// <summary>
        /// The session id, the lock and the input sender are passed in rather than taken from
        /// Windows, so requests can be handled without the real session.
        /// </summary>
        internal WorkstationRequestListener(
            IPubSubPipeClient pubSubPipeClient,
            IWorkstationHelper workstationHelper,
            int processSessionId,
            Func<bool> lockWorkStation,
            Func<(uint Sent, int Expected)> sendInput,
            ILogger<WorkstationRequestListener> logger)
        {
            _pubSubPipeClient = pubSubPipeClient ?? throw new ArgumentNullException(nameof(pubSubPipeClient));
            _workstationHelper = workstationHelper ?? throw new ArgumentNullException(nameof(workstationHelper));
            _processSessionId = processSessionId;
            _lockWorkStation = lockWorkStation ?? throw new ArgumentNullException(nameof(lockWorkStation));
            _sendInput = sendInput ?? throw new ArgumentNullException(nameof(sendInput));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        public async Task InitializeAsync()
        {
            await _pubSubPipeClient.TrySubscribeOnServer<LockWorkstationMessage>();
            _pubSubPipeClient.MetaPubSub.Subscribe<LockWorkstationMessage>(
                MetaPubSubUtils.GetSafeHandler<LockWorkstationMessage>(OnLockWorkstation, _logger));

            await _pubSubPipeClient.TrySubscribeOnServer<ActivateScreenRequestMessage>();
            _pubSubPipeClient.MetaPubSub.Subscribe<ActivateScreenRequestMessage>(
                MetaPubSubUtils.GetSafeHandler<ActivateScreenRequestMessage>(OnActivateScreenRequest, _logger));
        }

        private Task OnLockWorkstation(LockWorkstationMessage message)
        {
            if (!ConsoleSessionLockGate.MayLock(_workstationHelper, _processSessionId))
            {
                _logger.LogDebug("Lock request not for session {SessionId}: it is not at the console.", _processSessionId);
                return Task.CompletedTask;
            }

            if (_lockWorkStation())
                _logger.LogInformation("Session {SessionId} locked at the service's request.", _processSessionId);
            else
                _logger.LogWarning("Windows refused to lock session {SessionId}.", _processSessionId);
            return Task.CompletedTask;
        }

        private Task OnActivateScreenRequest(ActivateScreenRequestMessage message)
        {
            if (!ConsoleSessionLockGate.MayLock(_workstationHelper, _processSessionId))
                return Task.CompletedTask;

            // Input wakes the screen.
            var (sent, expected) = _sendInput();
            if (sent != expected)
                _logger.LogWarning("Screen activation input: SendInput accepted {Accepted} of {Sent} inputs.", sent, expected);
            return Task.CompletedTask;
        }
    }
}
