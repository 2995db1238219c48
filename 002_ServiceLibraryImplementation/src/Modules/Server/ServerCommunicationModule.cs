/*
 * Connects the service to a server over a SignalR connection and drives that link from messages on
 * the pub/sub bus. Requests to change the address, connect, disconnect, allow or block
 * disconnects, and client logins each go to a handler subscribed in the constructor, and each
 * reply goes back out as a message. Before it connects or checks the app version, it waits for the
 * server host through a DNS readiness probe. The version result is attached to the connect reply
 * and may raise a one-time warning or error notification. Disconnect requests never stop the link
 * at once: they arm a five-minute timer, which connection activity or a connect request with a
 * saved address cancels. The handlers share the current address in _address, the disconnect flag
 * and the timer's token source.
 */
using SolriRio.Common.Enums;
using SolriRio.Common.Localize;
using SolriRio.Common.PubSubMessages;
using SolriRio.Common.PubSubMessages.Server.Messages;
using SolriRio.Common.Utils;
using SolriRio.Common.Utils.WorkstationHelper;
using System.Reflection;
using ServiceLibrary.Implementation.Modules.CredentialProvider;
using ServiceLibrary.Implementation.Modules.Server.Enums;
using ServiceLibrary.Implementation.ServerCommunication;
using ServiceLibrary.Implementation.Modules.Server.Messages;
using ServiceLibrary.Implementation.ServerCommunication.Exceptions;
using ServiceLibrary.Implementation.ServerCommunication.SignalR;
using ServiceLibrary.Implementation.Settings;
using ServiceLibrary.Implementation.Settings.Messages;
using ServiceLibrary.Implementation.Settings.Registry;
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using ServiceLibrary.Implementation.ServerCommunication.Failures;
using ServiceLibrary.Implementation.ServerCommunication.MessagesCommunication;
using ServiceLibrary.Implementation.Utils;
using Meta.Lib.Modules.PubSub;
using ServiceLibrary.Implementation.Modules.CredentialProvider.Messages;
using Microsoft.Extensions.Logging;
using Meta.Lib.Utils;

namespace ServiceLibrary.Implementation.Modules.Server
{
    internal class ServerCommunicationModule
    {
        readonly ISignalRConnection _connection;
        readonly IWorkstationHelper _workstationHelper;
        readonly IWebApiClient _webApiClient;
        readonly CredentialProviderProxy _credentialProviderProxy;
        readonly IMessagesSender _messagesSender;
        readonly IServerMessagesHandler _serverMessagesHandler;
        readonly ILogger<ServerCommunicationModule> _logger;
        readonly IMetaPubSub _metaPubSub;
        readonly ServerAddressProvider _serverAddressProvider;
        readonly IServerAddressSetting _serverAddressSetting;
        readonly IServerHostReadinessProbe _serverHostReadinessProbe;
        /// <summary>
        /// Once set, each flag stays true for the life of this instance, so each kind of version
        /// notification is shown at most once, however many checks run.
        /// </summary>
        private bool _wasRecommendedVersionNotified = false;
        private bool _wasRequiredVersionNotified = false;

        /// <summary>
        /// Seeded from the provider in the constructor and replaced on every address change
        /// request, even one that then fails its connectivity check.
        /// </summary>
        private string _address = string.Empty;
        /// <summary>
        /// When false, DisconnectFromServerMessage is ignored. The disable and enable messages set
        /// it, and it starts as true.
        /// </summary>
        private bool _isEnabledServerDisconnect = true;
        /// <summary>
        /// Token source of the single pending delayed disconnect, or null when none is armed. It is
        /// read and replaced only under _disconnectLock.
        /// </summary>
        private CancellationTokenSource _delayedDisconnectCts;
        private readonly object _disconnectLock = new object();
        /// <summary>
        /// 300000 ms is the 5 minutes between a disconnect request and the actual stop.
        /// </summary>
        private const int DISCONNECT_DELAY_MS = 300000; // 5 minut
        /// <summary>
        /// With the 3 s delay below, the DNS wait makes at most 10 probes with 9 pauses: about 27 s
        /// of waiting plus the time the probes take.
        /// </summary>
        private const int DNS_ATTEMPTS = 10;
        private static readonly TimeSpan DnsRetryDelay = TimeSpan.FromSeconds(3);

        /// <summary>
        /// Stores the dependencies, runs the startup version check only when the console session is
        /// locked, then subscribes the handlers. The address provider must be a
        /// ServerAddressProvider, because the cast below throws InvalidCastException for any other
        /// implementation.
        /// </summary>
        public ServerCommunicationModule(
            ISignalRConnection connection,
            IWorkstationHelper workstationHelper,
            IMetaPubSub metaPubSub,
            IWebApiClient webApiClient,
            CredentialProviderProxy credentialProviderProxy,
            IMessagesSender messagesSender,
            IServerMessagesHandler serverMessagesHandler,
            IServerAddressProvider serverAddressProvider,
            IServerAddressSetting serverAddressSetting,
            IServerHostReadinessProbe serverHostReadinessProbe,
            ILogger<ServerCommunicationModule> logger)
        {
            _connection = connection;
            _metaPubSub = metaPubSub;
            _webApiClient = webApiClient;
            _messagesSender = messagesSender;
            _serverMessagesHandler = serverMessagesHandler;
            _credentialProviderProxy = credentialProviderProxy;
            _workstationHelper = workstationHelper;
            _serverAddressProvider = (ServerAddressProvider)serverAddressProvider;
            _serverAddressSetting = serverAddressSetting;
            _serverHostReadinessProbe = serverHostReadinessProbe;
            _logger = logger;

            _address = serverAddressProvider.Address;
            if (_workstationHelper.IsConsoleSessionLocked())
            {
                // The returned task is not awaited, so the constructor does not wait for the DNS
                // wait or the version request. The method catches its own exceptions.
                StartVersionCompatibilityCheckOnStartup();
            }

            _metaPubSub.Subscribe<ConnectToServerMessage>(MetaPubSubUtils.GetSafeAsyncHandler<ConnectToServerMessage>(OnConnectToServer, _logger));
            _metaPubSub.Subscribe<ChangeServerAddressMessage>(MetaPubSubUtils.GetSafeAsyncHandler<ChangeServerAddressMessage>(ChangeServerAddress, _logger));
            _metaPubSub.Subscribe<DisconnectFromServerMessage>(MetaPubSubUtils.GetSafeAsyncHandler<DisconnectFromServerMessage>(DisconnectFromServer, _logger));
            _metaPubSub.Subscribe<EnableServerDisconnectMessage>(MetaPubSubUtils.GetSafeAsyncHandler<EnableServerDisconnectMessage>(OnEnableServerDisconnect, _logger));
            _metaPubSub.Subscribe<DisableServerDisconnectMessage>(MetaPubSubUtils.GetSafeAsyncHandler<DisableServerDisconnectMessage>(OnDisableServerDisconnect, _logger));
            // Any traffic on the SignalR link cancels a pending delayed disconnect.
            _connection.SignalRActivity += Connection_SignalRActivity;

            _metaPubSub.Subscribe<LoginClientRequestMessage>(MetaPubSubUtils.GetSafeAsyncHandler<LoginClientRequestMessage>(LoginClientRequest, _logger));
        }

        /// <summary>
        /// Only cancels the timer and never arms a new one, so after activity the connection stays
        /// up until another disconnect request arrives.
        /// </summary>
        private void Connection_SignalRActivity(object sender, EventArgs e)
        {
            CancelDelayedDisconnect();
        }

        /// <summary>
        /// Returns at once without an address. Otherwise it waits for DNS, then runs the version
        /// check, whose status is used here only for notifications. Any exception is logged, not
        /// rethrown.
        /// </summary>
        private async Task StartVersionCompatibilityCheckOnStartup()
        {
            if (string.IsNullOrWhiteSpace(_address))
            {
                return;
            }

            try
            {
                if (!await WaitForNetworkBeforeServerOperationsAsync(_address))
                {
                    _logger.LogWarning("DNS not ready; skipping startup version compatibility check.");
                    return;
                }

                await CheckVersionCompatibilityAsync(_address);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error during startup version compatibility check.");
            }
        }

        /// <summary>
        /// Blocks DisconnectFromServerMessage until an enable message arrives. A timer that is
        /// already armed keeps running.
        /// </summary>
        private Task OnDisableServerDisconnect(DisableServerDisconnectMessage message)
        {
            _logger.LogInformation("Disabled server disconnect");
            _isEnabledServerDisconnect = false;
            return Task.CompletedTask;
        }

        /// <summary>
        /// A client login repeats the startup check, so a Recommended or Required status can notify
        /// at this point, still at most once each per instance.
        /// </summary>
        private async Task LoginClientRequest(LoginClientRequestMessage message)
        {
            await StartVersionCompatibilityCheckOnStartup();
        }

        /// <summary>
        /// Allows disconnect requests again. When the message asks for a disconnect, a delayed one
        /// is armed, but ScheduleDelayedDisconnect skips it if the link is not Connected.
        /// </summary>
        private Task OnEnableServerDisconnect(EnableServerDisconnectMessage message)
        {
            _logger.LogInformation($"Enabled server disconnect(need to disconnect - {message.HasToDisconnectServer})");
            _isEnabledServerDisconnect = true;

            if (message.HasToDisconnectServer)
            {
                _logger.LogInformation("Scheduling delayed disconnect instead of immediate disconnect (multi-user support)");
                ScheduleDelayedDisconnect();
            }

            return Task.CompletedTask;
        }


        /// <summary>
        /// Makes at most 3 attempts. Only an HttpRequestException that is not classified as
        /// NotAuthorized leads to a retry, after 3 s and then 10 s. Every other outcome replies once
        /// and leaves the loop.
        /// </summary>
        private async Task ChangeServerAddress(ChangeServerAddressMessage args)
        {
            // Each pass formats the address again and pushes it to the provider before any check.
            // The provider therefore holds the new address even when the check fails and nothing
            // is persisted.
            for (int attempt = 0; attempt < 3; attempt++)
            {
                try
                {
                    _address = ServerAddress.Format(args.ServerAddress);
                    _serverAddressProvider.Update(_address);

                    _logger.LogInformation($"Client requested server address change to \"{_address}\"");

                    // A blank address means the client cleared the server. The reply carries
                    // AddressIsEmpty and an empty address.
                    if (string.IsNullOrWhiteSpace(_address))
                    {
                        _logger.LogInformation($"Clearing server address and shutting down connection");

                        await MetaPubSubUtils.SafePublish(_metaPubSub,
                             new ChangeServerAddressMessageReply(ServerFailure.AddressIsEmpty, ""));

                        break;
                    }

                    // A new checker is created on each pass, and TimeoutAfter gives the hub check
                    // 30000 ms, which is 30 s.
                    HubConnectivityChecker hubConnectivityChecker = new HubConnectivityChecker(_connection);
                    bool hubConnectivity = await DotNetUtils.TimeoutAfter(hubConnectivityChecker.CheckHubConnectivity(_address, _logger), 30000);
                    if (hubConnectivity)
                    {
                        _logger.LogInformation($"Passed connectivity check to {_address}");

                        // Only a passed check persists the address to the setting. The reply then
                        // carries no failure and the formatted address, and a
                        // RefreshServiceInfoMessage follows.
                        _serverAddressSetting.SetServerAddress(_address);
                        await MetaPubSubUtils.SafePublish(_metaPubSub,
                            new ChangeServerAddressMessageReply(null, _address));

                        await MetaPubSubUtils.SafePublish(_metaPubSub,
                            new RefreshServiceInfoMessage());

                        break;
                    }

                    // A failed check is not retried: it replies ServerUnavailable once and ends
                    // the loop.
                    _logger.LogInformation($"Failed connectivity check to {_address}");
                    await MetaPubSubUtils.SafePublish(_metaPubSub,
                        new ChangeServerAddressMessageReply(ServerFailure.ServerUnavailable));

                    break;
                }
                catch (ServerActionException sx) when (sx.ErrorCode == "workstation_not_approved")
                {
                    // An unapproved workstation still reached the server, so the address is
                    // persisted as on success, but the reply carries the classified failure.
                    _serverAddressSetting.SetServerAddress(_address);
                    await MetaPubSubUtils.SafePublish(_metaPubSub,
                        new ChangeServerAddressMessageReply(ServerFailureClassifier.Classify(sx)));

                    await MetaPubSubUtils.SafePublish(_metaPubSub,
                        new RefreshServiceInfoMessage());

                    break;
                }
                catch (HttpRequestException hrex)
                {
                    // Trace of a non-401 failure on every pass: attempt 0 waits 3 s and loops,
                    // attempt 1 waits 10 s and loops, and attempt 2 replies with the failure. The
                    // client hears back after about 13 s plus three checks.
                    var failure = ServerFailureClassifier.Classify(hrex);

                    if (failure == ServerFailure.NotAuthorized)
                    {
                        _logger.LogError(hrex, "Happened HttpRequestException 401 while connection to server");
                        await MetaPubSubUtils.SafePublish(_metaPubSub,
                            new ChangeServerAddressMessageReply(failure));
                        break;
                    }
                    else
                    {
                        if (attempt == 0) await Task.Delay(3000);
                        if (attempt == 1) await Task.Delay(10000);
                        if (attempt == 2)
                        {
                            _logger.LogError(hrex, "Happened HttpRequestException while connection to server");
                            await MetaPubSubUtils.SafePublish(_metaPubSub,
                                new ChangeServerAddressMessageReply(failure));
                            break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any other exception replies once with its classification. Only the message
                    // text is logged, at information level.
                    _logger.LogInformation(ex.Message);
                    await MetaPubSubUtils.SafePublish(_metaPubSub,
                        new ChangeServerAddressMessageReply(ServerFailureClassifier.Classify(ex)));
                    break;
                }
            }
        }

        /// <summary>
        /// Waits until the server host resolves, asking the probe for about 30 s (the service may
        /// start before the network); false when it never did. An address that cannot be parsed as
        /// a URI skips the DNS wait and returns true, so the caller goes ahead and the later request
        /// surfaces the error.
        /// </summary>
        private async Task<bool> WaitForNetworkBeforeServerOperationsAsync(string serverAddress)
        {
            // The probe gets no address, only CancellationToken.None, and serverAddress appears
            // only in the warning. Trace: attempt starts at 1, each failed probe below 10 pauses 3
            // s and increments it, and the tenth failed probe returns false. A success on any
            // probe leaves the loop with true.
            for (int attempt = 1; !await _serverHostReadinessProbe.IsServerHostResolvableAsync(CancellationToken.None); attempt++)
            {
                if (attempt == DNS_ATTEMPTS)
                {
                    _logger.LogWarning("Server host of {Url} did not resolve", serverAddress);
                    return false;
                }
                await Task.Delay(DnsRetryDelay);
            }
            return true;
        }

        /// <summary>
        /// Проверка версии приложения на сервере с обработкой результата
        /// </summary>
        /// <returns>Статус совместимости версии</returns>
        private async Task<VersionCompatibilityStatus> CheckVersionCompatibilityAsync(string address)
        {
            try
            {
                var version = Assembly.GetExecutingAssembly().GetName().Version;
                string appVersion = $"{version.Major}.{version.Minor}.{version.Build}.{version.Revision}";
                
                _logger.LogInformation("Checking version compatibility for app version {appVersion} on server {address}", appVersion, address);
                
                // Any failure in the request or after it falls to the catch below and yields
                // Unknown, so callers never see an exception from this method.
                var compatibilityResponse = await _webApiClient.GetVersionCompatibilityAsync(address, appVersion);
                VersionCompatibilityStatus statusResult = NormalizeVersionStatus(compatibilityResponse.Status);
                _logger.LogInformation("Version compatibility status: {status}", statusResult);

                // Notifications are published before the status is returned, so OnConnectToServer
                // sends its reply only after them.
                await PublishVersionCompatibilityNotificationIfNeeded(statusResult);

                return statusResult;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error during version compatibility check. Continuing without enforcing it.");
                // При ошибке проверки возвращаем Unknown
                return VersionCompatibilityStatus.Unknown;
            }
        }

        /// <summary>
        /// Maps the server's status text to the enum after trimming and lower-casing it. For
        /// example, " Recommended_Update " becomes "recommended_update" and then Recommended. Null,
        /// blank and unlisted text all give Unknown with a warning.
        /// </summary>
        private VersionCompatibilityStatus NormalizeVersionStatus(string statusString)
        {
            if (string.IsNullOrWhiteSpace(statusString))
            {
                _logger.LogWarning("Empty version compatibility status, defaulting to Unknown.");
                return VersionCompatibilityStatus.Unknown;
            }

            // Приводим к нижнему регистру для надежности
            statusString = statusString.Trim().ToLowerInvariant();

            switch (statusString)
            {
                case "ok":
                    return VersionCompatibilityStatus.Ok;
                case "recommended_update":
                    return VersionCompatibilityStatus.Recommended;
                case "required_update":
                    return VersionCompatibilityStatus.Required;
                default:
                    _logger.LogWarning("Unknown version compatibility status '{statusString}', defaulting to Unknown.", statusString);
                    return VersionCompatibilityStatus.Unknown;
            }
        }

        /// <summary>
        /// Ok and Unknown publish nothing. Recommended sends a warning notification and Required
        /// sends an error notification, each guarded by its own flag. The flag is set before
        /// publishing, so a later check does not publish again even if this publish failed.
        /// </summary>
        private async Task PublishVersionCompatibilityNotificationIfNeeded(VersionCompatibilityStatus status)
        {
            try
            {
                if (status == VersionCompatibilityStatus.Ok || status == VersionCompatibilityStatus.Unknown)
                {
                    return;
                }

                string title = string.Empty;
                string message = string.Empty;

                switch (status)
                {
                    case VersionCompatibilityStatus.Recommended:
                        title = TranslationSource.Instance["Notification.VersionCompatibility.Recommended.Title"];
                        message = TranslationSource.Instance["Notification.VersionCompatibility.Recommended.Message"];

                        if (_wasRecommendedVersionNotified)
                        {
                            return;
                        }
                        _wasRecommendedVersionNotified = true;

                        var recommendedNotification = ShowNotificationMessageFactory.GetWarningNotificationMessage(title, message);
                        await MetaPubSubUtils.SafePublish(_metaPubSub, recommendedNotification);

                        break;

                    case VersionCompatibilityStatus.Required:
                        {
                            title = TranslationSource.Instance["Notification.VersionCompatibility.Required.Title"];
                            message = TranslationSource.Instance["Notification.VersionCompatibility.Required.Message"];

                            if (_wasRequiredVersionNotified)
                            {
                                return;
                            }
                            _wasRequiredVersionNotified = true;

                            var requiredNotification = ShowNotificationMessageFactory.GetErrorNotificationMessage(title, message);
                            await MetaPubSubUtils.SafePublish(_metaPubSub, requiredNotification);
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Error while publishing version compatibility notification.");
            }
        }

        /// <summary>
        /// Order matters: empty-address check, cancel any pending disconnect, DNS wait, version
        /// check, then up to three start attempts. Every reply after the DNS wait carries the
        /// version status string; the DNS failure reply does not.
        /// </summary>
        private async Task OnConnectToServer(ConnectToServerMessage msg)
        {
            // Without a saved address no connection is attempted. The reply carries
            // AddressIsEmpty.
            if (string.IsNullOrEmpty(_address))
            {
                _logger.LogInformation("Connection to server cancelled because there isn't saved any server address");

                await MetaPubSubUtils.SafePublish(_metaPubSub,
                    new ConnectToServerMessageReply(string.Empty, ServerFailure.AddressIsEmpty));

                return;
            }

            // A connect request keeps an existing link alive by cancelling the pending delayed
            // disconnect before any later step can fail.
            CancelDelayedDisconnect();

            // A DNS failure is reported as NetworkUnavailable without any connect attempt.
            if (!await WaitForNetworkBeforeServerOperationsAsync(_address))
            {
                _logger.LogWarning("Connection to server aborted: DNS could not resolve server host (network unavailable).");

                await MetaPubSubUtils.SafePublish(_metaPubSub,
                    new ConnectToServerMessageReply(string.Empty, ServerFailure.NetworkUnavailable));

                return;
            }

            // Computed once for all attempts. A failed check yields Unknown, and the connection
            // still goes ahead.
            VersionCompatibilityStatus versionCompatibilityResult = await CheckVersionCompatibilityAsync(_address);

            // Uses the same retry rule as the address change: only non-NotAuthorized
            // HttpRequestException retries, with waits of 3 s and then 10 s.
            for (int attempt = 0; attempt < 3; attempt++)
            {
                try
                {
                    // If StartAsync returns without throwing and State is not Connected, no reply
                    // is sent for that pass, and the next attempt starts without a delay. Three
                    // such passes end the loop with no reply.
                    await _connection.StartAsync(_address);
                    if (_connection.State == ConnectionState.Connected)
                    {
                        await MetaPubSubUtils.SafePublish(_metaPubSub,
                            new ConnectToServerMessageReply(_connection.GetConnectionId(), null, versionCompatibilityResult.ToString()));

                        // State changes are followed only after a successful connect, so
                        // reconnects can be reported; once, however often it connects.
                        _connection.HubConnectionStateChanged -= Connection_HubConnectionStateChanged;
                        _connection.HubConnectionStateChanged += Connection_HubConnectionStateChanged;
                        break;
                    }
                }
                catch (ConnectionAlreadyStartedException)
                {
                    _logger.LogWarning("Happened ConnectionAlreadyStartedException while connection to server");
                    await MetaPubSubUtils.SafePublish(_metaPubSub,
                        new ConnectToServerMessageReply(_connection.GetConnectionId(), null, versionCompatibilityResult.ToString()));
                    break;
                }
                catch (HttpRequestException hrex)
                {
                    // Same retry rule as ChangeServerAddress: NotAuthorized replies at once with
                    // an empty connection id, and other failures wait 3 s, then 10 s, then reply.
                    ServerFailure failure = ServerFailureClassifier.Classify(hrex);

                    if (failure == ServerFailure.NotAuthorized)
                    {
                        _logger.LogError(hrex, "Happened HttpRequestException 401 while connection to server");
                        await MetaPubSubUtils.SafePublish(_metaPubSub,
                            new ConnectToServerMessageReply(string.Empty, failure, versionCompatibilityResult.ToString()));
                        break;
                    }
                    else
                    {
                        if (attempt == 0) await Task.Delay(3000);
                        if (attempt == 1) await Task.Delay(10000);
                        if (attempt == 2)
                        {
                            _logger.LogError(hrex, "Happened HttpRequestException while connection to server");
                            await MetaPubSubUtils.SafePublish(_metaPubSub,
                                new ConnectToServerMessageReply(string.Empty, failure, versionCompatibilityResult.ToString()));
                            break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "While connection to server");

                    // The state is read once, and that same value goes to both the log check and
                    // the classifier, so both see one consistent state.
                    ConnectionState observedState = _connection.State;
                    if (observedState != ConnectionState.Connected
                        && observedState != ConnectionState.Connecting
                        && observedState != ConnectionState.Reconnecting)
                    {
                        _logger.LogWarning(
                            "Connection left in unexpected state {State} after failure; replying with server unavailable",
                            observedState);
                    }

                    ServerFailure classifiedFailure = ServerFailureClassifier.Classify(ex, observedState);
                    await MetaPubSubUtils.SafePublish(_metaPubSub,
                             new ConnectToServerMessageReply(string.Empty,
                                                             classifiedFailure,
                                                             versionCompatibilityResult.ToString()));
                    break;
                }
            }
        }

        /// <summary>
        /// Attached only after a successful connect. Connected publishes
        /// AutoReconnectedToServerMessage with the new id, Disconnected only logs, and Closed is
        /// ignored. Any other state, such as Connecting or Reconnecting, logs and detaches this
        /// handler, so later reconnects are not reported until the next successful connect attaches
        /// it again.
        /// </summary>
        private async void Connection_HubConnectionStateChanged(object sender, EventArgs e)
        {
            if (_connection.State == ConnectionState.Connected)
            {
                _logger.LogInformation("Automatically reconnected to server");
                await MetaPubSubUtils.SafePublish(_metaPubSub,
                             new AutoReconnectedToServerMessage(_connection.GetConnectionId()));
            }
            else if (_connection.State == ConnectionState.Disconnected)
            {
                _logger.LogInformation("Disconnected from server automatically");
            }
            else if (_connection.State != ConnectionState.Closed)
            {
                _logger.LogInformation($"Server connection state changed automatically: {_connection.State}");
                _connection.HubConnectionStateChanged -= Connection_HubConnectionStateChanged;
            }
        }

        /// <summary>
        /// With the flag disabled, the request is dropped with no reply. Otherwise the stop is
        /// deferred to the timer; this handler never stops the connection itself.
        /// </summary>
        private Task DisconnectFromServer(DisconnectFromServerMessage msg)
        {
            if (!_isEnabledServerDisconnect)
            {
                _logger.LogInformation("Skipped server disconnect because flag it was disabled");
                return Task.CompletedTask;
            }
            
            ScheduleDelayedDisconnect();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Отменяет отложенное отключение от сервера
        /// </summary>
        private void CancelDelayedDisconnect()
        {
            // ScheduleDelayedDisconnect calls this while it already holds this lock, and a C# lock
            // is re-entrant for the same thread, so it does not block. Cancel makes the pending
            // Task.Delay in the timer task throw OperationCanceledException.
            lock (_disconnectLock)
            {
                if (_delayedDisconnectCts != null)
                {
                    _delayedDisconnectCts.Cancel();
                    _delayedDisconnectCts.Dispose();
                    _delayedDisconnectCts = null;
                    _logger.LogInformation("Cancelled pending delayed disconnect");
                }
            }
        }

        /// <summary>
        /// Планирует отложенное отключение от сервера с задержкой 5 минут
        /// </summary>
        private void ScheduleDelayedDisconnect()
        {
            // Replaces any pending timer and arms a new one only when the link is Connected now.
            // The state is checked again when the timer fires.
            CancellationTokenSource cts;
            
            lock (_disconnectLock)
            {
                // Отменяем предыдущее отложенное отключение, если есть
                CancelDelayedDisconnect();

                // Проверяем состояние соединения перед планированием
                if (_connection.State != ConnectionState.Connected)
                {
                    _logger.LogInformation("Connection is not connected, skipping delayed disconnect");
                    return;
                }

                // Создаем новый CancellationTokenSource для этого запроса
                _delayedDisconnectCts = new CancellationTokenSource();
                // The local copy lets the timer task tell, after it wakes, whether it is still the
                // current timer or the field has been replaced or cleared.
                cts = _delayedDisconnectCts;
            }

            // Запускаем отложенное отключение
            _ = Task.Run(async () =>
            {
                try
                {
                    // Waits 300000 ms. A cancel from CancelDelayedDisconnect or from a newer
                    // schedule ends the wait through the catch below.
                    await Task.Delay(DISCONNECT_DELAY_MS, cts.Token);
                    
                    lock (_disconnectLock)
                    {
                        // Двойная проверка внутри блокировки
                        if (cts.IsCancellationRequested)
                        {
                            _logger.LogInformation("Delayed disconnect was cancelled (new connection arrived)");
                            return;
                        }

                        // Only the timer still stored in the field may stop the link, so a timer
                        // that a newer request has replaced returns here.
                        if (_delayedDisconnectCts != cts)
                        {
                            _logger.LogInformation("Delayed disconnect timer was replaced by newer request");
                            return;
                        }

                        if (_connection.State == ConnectionState.Connected)
                        {
                            _logger.LogInformation($"No connection activity for {DISCONNECT_DELAY_MS}ms, disconnecting from server");
                            // The task from StopConnection is not awaited, because C# does not
                            // allow await inside a lock body, so the stop may still be running
                            // after the lock is released.
                            StopConnection();
                        }
                        else
                        {
                            _logger.LogInformation($"Connection state is {_connection.State}, skipping disconnect");
                        }

                        // Освобождаем CancellationTokenSource только если этот был последним
                        if (_delayedDisconnectCts == cts)
                        {
                            _delayedDisconnectCts?.Dispose();
                            _delayedDisconnectCts = null;
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    // The cancelling path has already disposed the source and cleared the field,
                    // so nothing is left to do but log.
                    _logger.LogInformation("Delayed disconnect was cancelled");
                }
            });

            _logger.LogInformation($"Scheduled delayed disconnect in {DISCONNECT_DELAY_MS}ms");
        }

        /// <summary>
        /// Полностью останавливает соединение с сервером и отписывается от событий
        /// </summary>
        private async Task StopConnection()
        {
            // Detaches the state handler first, so this stop is not reported as an automatic state
            // change.
            _connection.HubConnectionStateChanged -= Connection_HubConnectionStateChanged;
            await _connection.Stop();
        }
    }
}
