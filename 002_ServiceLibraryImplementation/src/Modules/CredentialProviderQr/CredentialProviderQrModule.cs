using System.Collections.Concurrent;
using Meta.Lib.Modules.PubSub;
using Microsoft.Extensions.Logging;
using ServiceLibrary.Implementation.Modules.CredentialProvider;
using ServiceLibrary.Implementation.Modules.CredentialProvider.Messages;
using ServiceLibrary.Implementation.ServerCommunication;
using SolriRio.Common.Localize;
using SolriRio.Common.PubSubMessages.BLE;
using SolriRio.Common.PubSubMessages.Server.Messages;
using SolriRio.Common.QrFactories;
using SolriRio.Common.Utils;

namespace ServiceLibrary.Implementation.Modules.CredentialProviderQr
{
    /// <summary>
    /// Shows each connected logon screen the QR code a phone unlocks it with: the server's (this
    /// workstation's hub connection and the logon screen's routing id) while the server can be
    /// reached, else the Bluetooth one while Bluetooth unlock is available, else none. When the last
    /// logon screen leaves, the server connection is let go (the server module delays it).
    /// </summary>
    internal sealed class CredentialProviderQrModule
    {
        /// <summary>Connecting may wait for DNS and try three times.</summary>
        private const int ConnectTimeoutMs = 60000;

        private readonly CredentialProviderProxy _credentialProviderProxy;
        private readonly RemoteUnlockQrImageFactory _qrImageFactory;
        private readonly IServerAddressProvider _serverAddressProvider;
        private readonly IMetaPubSub _metaPubSub;
        private readonly ILogger<CredentialProviderQrModule> _logger;
        /// <summary>The QR code shown to each connected logon screen, by its client id.</summary>
        private readonly ConcurrentDictionary<string, QrKind> _shown = new();

        public CredentialProviderQrModule(CredentialProviderProxy credentialProviderProxy,
                                          RemoteUnlockQrImageFactory qrImageFactory,
                                          IServerAddressProvider serverAddressProvider,
                                          IMetaPubSub metaPubSub,
                                          ILogger<CredentialProviderQrModule> logger)
        {
            _credentialProviderProxy = credentialProviderProxy;
            _qrImageFactory = qrImageFactory;
            _serverAddressProvider = serverAddressProvider;
            _metaPubSub = metaPubSub;
            _logger = logger;

            _metaPubSub.Subscribe<CredentialProvider_ConnectedMessage>(MetaPubSubUtils.GetSafeAsyncHandler<CredentialProvider_ConnectedMessage>(OnConnected, _logger));
            _metaPubSub.Subscribe<CredentialProvider_DisconnectedMessage>(MetaPubSubUtils.GetSafeAsyncHandler<CredentialProvider_DisconnectedMessage>(OnDisconnected, _logger));
            // A new hub connection id makes the server QR codes shown stale, and the server may be back.
            _metaPubSub.Subscribe<AutoReconnectedToServerMessage>(MetaPubSubUtils.GetSafeAsyncHandler<AutoReconnectedToServerMessage>(_ => ShowQrCodes(_ => true), _logger));
            // Bluetooth unlock came or went: it matters only where the server QR code is not shown.
            _metaPubSub.Subscribe<BleUnlockAvailabilityChangedMessage>(MetaPubSubUtils.GetSafeAsyncHandler<BleUnlockAvailabilityChangedMessage>(_ => ShowQrCodes(kind => kind != QrKind.Server), _logger));
        }

        private Task OnConnected(CredentialProvider_ConnectedMessage msg)
        {
            _shown[msg.ClientId] = QrKind.None;
            return ShowQrCode(msg.ClientId);
        }

        private async Task OnDisconnected(CredentialProvider_DisconnectedMessage msg)
        {
            if (_shown.TryRemove(msg.ClientId, out _) && _shown.IsEmpty)
            {
                _logger.LogInformation("No logon screen left, letting the server connection go");
                await _metaPubSub.SafePublish(new DisconnectFromServerMessage(), _logger);
            }
        }

        private Task ShowQrCodes(Func<QrKind, bool> shown)
            => Task.WhenAll(_shown.Where(p => shown(p.Value)).Select(p => ShowQrCode(p.Key)));

        private async Task ShowQrCode(string clientId)
        {
            var (kind, image) = await CreateQrCode(clientId);

            // A logon screen that left meanwhile is shown nothing.
            if (!_shown.TryGetValue(clientId, out QrKind shown) || !_shown.TryUpdate(clientId, kind, shown))
                return;

            _logger.LogInformation("Showing QR code {Kind} to credential provider {ClientId}", kind, clientId);
            string text = kind == QrKind.None ? string.Empty : TranslationSource.Instance["HwVault.Connection.Stage1"];
            await _credentialProviderProxy.ShowQrCode(kind, text, image, clientId);
        }

        private async Task<(QrKind, byte[]?)> CreateQrCode(string clientId)
        {
            ConnectToServerMessageReply? reply = null;
            try
            {
                reply = await _metaPubSub.Process<ConnectToServerMessage, ConnectToServerMessageReply>(new ConnectToServerMessage(), ConnectTimeoutMs);
            }
            catch (TimeoutException)
            {
                _logger.LogWarning("The server connection did not answer within {Timeout} ms", ConnectTimeoutMs);
            }

            // The connection id is empty while the hub reconnects.
            if (reply is { Failure: null, ServerConnectionId.Length: > 0 })
                return (QrKind.Server, _qrImageFactory.GenerateQrImageBytes(_serverAddressProvider.Address, reply.ServerConnectionId, clientId));

            _logger.LogInformation("Server not reached ({Failure}) for the logon screen's QR code", reply?.Failure);
            var bluetooth = await _metaPubSub.Process<GetBleUnlockAvailabilityMessage, BleUnlockAvailabilityReply>(new GetBleUnlockAvailabilityMessage());
            return bluetooth.IsAvailable
                ? (QrKind.Ble, _qrImageFactory.GenerateBluetoothUnlockQrImageBytes(clientId))
                : (QrKind.None, null);
        }
    }
}
