using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Text;
using Meta.Lib.Modules.PubSub;
using Microsoft.Extensions.Logging;
using ServiceLibrary.Implementation.Modules.CredentialProvider.Enums;
using ServiceLibrary.Implementation.Modules.CredentialProvider.Events;
using ServiceLibrary.Implementation.Modules.CredentialProvider.Messages;
using ServiceLibrary.Implementation.Modules.CredentialProviderQr;
using ServiceLibrary.Implementation.NamedPipes;
using SolriRio.Common.Utils;

namespace ServiceLibrary.Implementation.Modules.CredentialProvider
{
    /// <summary>
    /// The service's end of the logon screen's pipe. Each pipe message is one command or event: its
    /// code as a 32-bit little-endian number, then its text in UTF-16LE, fields separated by '\n'.
    /// A command without a client id goes to every connected provider.
    /// </summary>
    internal sealed class CredentialProviderProxy : IWorkstationUnlocker
    {
        public const string PipeName = "SolriRioCredentialProviderPipe";
        private const char FieldSeparator = '\n';
        /// <summary>
        /// How long a logon waits for the provider's result before it reports TimedOut.
        /// </summary>
        private static readonly TimeSpan LogonResultTimeout = TimeSpan.FromSeconds(30);

        private readonly PipeServer _pipeServer;
        private readonly IMetaPubSub _metaPubSub;
        private readonly ILogger<CredentialProviderProxy> _log;
        /// <summary>
        /// Used as a concurrent set of connected client ids; the byte values mean nothing.
        /// </summary>
        private readonly ConcurrentDictionary<string, byte> _clients = new();
        /// <summary>
        /// Guarded by locking the list itself. Logon senders and pipe events both touch it.
        /// </summary>
        private readonly List<PendingLogonRequest> _pendingLogons = new();

        public CredentialProviderProxy(IMetaPubSub metaPubSub, ILogger<CredentialProviderProxy> log, Func<string, ICommunicationServer>? createServer = null)
        {
            _metaPubSub = metaPubSub;
            _log = log;
            _pipeServer = new PipeServer(PipeName, log, createServer);
            _pipeServer.ClientConnectedEvent += PipeServer_ClientConnected;
            _pipeServer.ClientDisconnectedEvent += PipeServer_ClientDisconnected;
            _pipeServer.MessageReceivedEvent += PipeServer_MessageReceived;
        }

        /// <summary>
        /// True while at least one provider is connected.
        /// </summary>
        public bool IsConnected => !_clients.IsEmpty;

        public event EventHandler<ClientConnectedEventArgs>? Connected;
        public event EventHandler<ClientDisconnectedEventArgs>? Disconnected;
        public event EventHandler<ProviderActivatedEventArgs>? ProviderActivated;
        public event EventHandler<CommandLinkPressedEventArgs>? CommandLinkPressed;
        public event EventHandler<PinEventArgs>? PinReceived;
        public event EventHandler<PasswordEventArgs>? PasswordReceived;
        public event EventHandler<AccountSelectedEventArgs>? AccountSelected;
        public event EventHandler<OfflineAuthCodeReceivedEventArgs>? OfflineAuthCodeReceived;

        /// <summary>Opens the pipe; providers connect from now on.</summary>
        public void Start() => _pipeServer.Start();

        public void Stop() => _pipeServer.Stop();

        public Task<LogonResultWait> SendLogonRequest(string login, string password, string previousPassword, string? clientId = null)
            => SendLogonAsync(CredentialProviderCommandCode.Logon, login, clientId, login, password, previousPassword);

        public Task<LogonResultWait> SendCertLogonRequest(string username, string domain, string pin, string cardName, string readerName, string cspName, string clientId)
            => SendLogonAsync(CredentialProviderCommandCode.CertLogon, username, clientId, username, domain, pin, cardName, readerName, cspName);

        public Task SendError(string message, string? clientId = null) => Send(CredentialProviderCommandCode.Error, clientId, message);

        /// <summary>
        /// closeTimeout is formatted in the invariant culture, so 1.5 is sent as "1.5" and never
        /// "1,5". A null timeout sends an empty field.
        /// </summary>
        public Task SendNotification(string message, string? clientId = null, int level = 2, double? closeTimeout = null)
            => Send(CredentialProviderCommandCode.Notification, clientId, message, level.ToString(), closeTimeout?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty);

        /// <summary>newPin asks for a new PIN with its confirmation; askOldPin also asks for the current one.</summary>
        public Task ShowPinUi(string deviceId, bool newPin = false, bool askOldPin = false)
        {
            // askOldPin takes precedence over newPin.
            var code = askOldPin ? CredentialProviderCommandCode.GetOldAndConfirmedPin
                : newPin ? CredentialProviderCommandCode.GetConfirmedPin
                : CredentialProviderCommandCode.GetPin;
            // There is no client id, so the PIN UI goes to every connected provider.
            return Send(code, null, deviceId);
        }

        public Task HidePinUi() => Send(CredentialProviderCommandCode.HidePinUi, null);

        public Task ShowPasswordUi(string deviceId) => Send(CredentialProviderCommandCode.GetPassword, null, deviceId);

        public Task HidePasswordUi() => Send(CredentialProviderCommandCode.HidePasswordUi, null);

        public Task ShowAccountList(string promptText, string placeholderText, IReadOnlyList<AccountListItem> items)
            => Send(CredentialProviderCommandCode.ShowAccountList, null, CredentialProviderAccountList.Compose(promptText, placeholderText, items).Payload);

        public Task HideAccountList() => Send(CredentialProviderCommandCode.HideAccountList, null);

        /// <summary>Command link: "1" and its text shows it, "0" hides it.</summary>
        public Task ShowCommandLink(string text, string? clientId) => Send(CredentialProviderCommandCode.UpdateCommandLink, clientId, "1", text);

        public Task HideCommandLink(string? clientId) => Send(CredentialProviderCommandCode.UpdateCommandLink, clientId, "0");

        public Task ShowCommandLink2(string text, string description, string closeButton, string? clientId)
            => Send(CredentialProviderCommandCode.UpdateCommandLink2, clientId, "1", text, description, closeButton);

        public Task HideCommandLink2(string? clientId) => Send(CredentialProviderCommandCode.UpdateCommandLink2, clientId, "0");

        /// <summary>The QR code's kind as its number, the text shown with it and the PNG image in base64; None hides it.</summary>
        public Task ShowQrCode(QrKind kind, string text, byte[]? image, string clientId)
            => Send(CredentialProviderCommandCode.ShowQrCode, clientId, ((int)kind).ToString(), text, image is null ? string.Empty : Convert.ToBase64String(image));

        /// <summary>
        /// Returns Disconnected at once when no provider is connected; nothing is sent.
        /// </summary>
        private async Task<LogonResultWait> SendLogonAsync(CredentialProviderCommandCode code, string username, string? clientId, params string[] fields)
        {
            if (!IsConnected)
                return LogonResultWait.Disconnected;

            // An empty client id marks a logon sent to every provider; a result from any client
            // completes it. Continuations run asynchronously, so completing the task in a pipe
            // event handler does not run the waiting logon code inline.
            var pending = new PendingLogonRequest
            {
                ClientId = clientId ?? string.Empty,
                Username = username,
                TaskCompletionSource = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously),
            };
            // Registered before sending, so a result that arrives quickly is still matched.
            lock (_pendingLogons)
                _pendingLogons.Add(pending);
            try
            {
                await Send(code, clientId, fields);
                // WaitAsync throws TimeoutException after 30 s. A provider disconnect cancels the
                // task, which surfaces as TaskCanceledException.
                return await pending.TaskCompletionSource.Task.WaitAsync(LogonResultTimeout)
                    ? LogonResultWait.Accepted
                    : LogonResultWait.Refused;
            }
            catch (TimeoutException)
            {
                return LogonResultWait.TimedOut;
            }
            catch (TaskCanceledException)
            {
                return LogonResultWait.Disconnected;
            }
            finally
            {
                // Always removed, so a result that arrives late finds nothing to complete.
                lock (_pendingLogons)
                    _pendingLogons.Remove(pending);
            }
        }

        private Task Send(CredentialProviderCommandCode code, string? clientId, params string[] fields)
        {
            // Example: fields "a" and "b" give 4 code bytes, then "a\nb" as 6 UTF-16LE bytes, 10
            // bytes in all. With no fields the message is just the 4-byte code.
            byte[] text = Encoding.Unicode.GetBytes(string.Join(FieldSeparator, fields));
            byte[] message = new byte[4 + text.Length];
            BinaryPrimitives.WriteInt32LittleEndian(message, (int)code);
            text.CopyTo(message, 4);
            // A null or empty client id sends to every connected provider.
            return string.IsNullOrEmpty(clientId)
                ? _pipeServer.WriteToAllAsync(message)
                : _pipeServer.WriteToClientAsync(clientId, message);
        }

        private void PipeServer_ClientConnected(object? sender, ClientConnectedEventArgs e)
        {
            // Setting the key rather than adding it means a repeated id stays a single entry.
            _clients[e.ClientId] = 0;
            _log.LogInformation("Credential provider connected: {ClientId}", e.ClientId);
            Connected?.Invoke(this, e);
            _ = _metaPubSub.SafePublish(new CredentialProvider_ConnectedMessage(e.ClientId), _log);
        }

        private void PipeServer_ClientDisconnected(object? sender, ClientDisconnectedEventArgs e)
        {
            _clients.TryRemove(e.ClientId, out _);
            // A provider that leaves can't answer the logons sent to it.
            foreach (var pending in PendingFor(e.ClientId))
                pending.TaskCompletionSource.TrySetCanceled();
            _log.LogInformation("Credential provider disconnected: {ClientId}", e.ClientId);
            Disconnected?.Invoke(this, e);
            _ = _metaPubSub.SafePublish(new CredentialProvider_DisconnectedMessage(e.ClientId), _log);
        }

        private void PipeServer_MessageReceived(object? sender, MessageReceivedEventArgs e)
        {
            // The first 4 bytes hold the event code. Only ReadBytes counts, because the buffer may
            // be longer than the message.
            if (e.Buffer is null || e.ReadBytes < 4)
            {
                _log.LogWarning("Credential provider {ClientId} sent a message too short to hold an event code", e.ClientId);
                return;
            }
            var code = (CredentialProviderEventCode)BinaryPrimitives.ReadInt32LittleEndian(e.Buffer);
            string payload = Encoding.Unicode.GetString(e.Buffer, 4, e.ReadBytes - 4);
            // An empty payload gives one empty field, so fields[0] always exists.
            string[] fields = payload.Split(FieldSeparator);

            switch (code)
            {
                case CredentialProviderEventCode.LogonResolution:
                    ProviderActivated?.Invoke(this, new ProviderActivatedEventArgs { ClientId = e.ClientId });
                    break;
                case CredentialProviderEventCode.LogonResult:
                    // "1" accepts and anything else refuses. This completes every logon pending
                    // for this client and every logon sent to all providers; tasks that are
                    // already complete are left as they are.
                    foreach (var pending in PendingFor(e.ClientId))
                        pending.TaskCompletionSource.TrySetResult(fields[0] == "1");
                    break;
                case CredentialProviderEventCode.CheckPin:
                    // A missing PIN field is passed on as null.
                    PinReceived?.Invoke(this, new PinEventArgs
                    {
                        DeviceId = fields[0],
                        Pin = fields.Length > 1 ? Encoding.UTF8.GetBytes(fields[1]) : null,
                        OldPin = fields.Length > 2 ? Encoding.UTF8.GetBytes(fields[2]) : null,
                    });
                    break;
                case CredentialProviderEventCode.CheckPasswordRequest:
                    if (CredentialProviderPasswordPrompt.TryParseAnswer(payload, out string deviceId, out string password))
                        PasswordReceived?.Invoke(this, new PasswordEventArgs { DeviceId = deviceId, Password = password });
                    break;
                case CredentialProviderEventCode.CommandLinkPressed:
                    CommandLinkPressed?.Invoke(this, new CommandLinkPressedEventArgs());
                    _ = _metaPubSub.SafePublish(new CredentialProvider_CommandLinkPressedMessage(), _log);
                    break;
                case CredentialProviderEventCode.CheckOfflineAuthCode:
                    // The whole payload is the code, separators included.
                    OfflineAuthCodeReceived?.Invoke(this, new OfflineAuthCodeReceivedEventArgs { ClientId = e.ClientId, Code = payload });
                    break;
                case CredentialProviderEventCode.AccountSelected:
                    if (CredentialProviderAccountList.TryParseSelection(payload, out string accountId))
                        AccountSelected?.Invoke(this, new AccountSelectedEventArgs { AccountId = accountId });
                    break;
                default:
                    _log.LogWarning("Credential provider {ClientId} sent an unknown event {Code}", e.ClientId, (int)code);
                    break;
            }
        }

        /// <summary>Logons sent to this client, or to every client.</summary>
        private List<PendingLogonRequest> PendingFor(string clientId)
        {
            // Returns a copy, so callers complete the tasks outside the lock.
            lock (_pendingLogons)
                return _pendingLogons.Where(p => p.ClientId.Length == 0 || p.ClientId == clientId).ToList();
        }
    }
}
