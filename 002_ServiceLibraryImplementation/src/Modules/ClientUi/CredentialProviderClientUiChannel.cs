/*
 * Adapts the credential provider proxy to the outbound channel contract. Outbound calls map onto
 * the proxy's show, hide and send methods. The proxy's PIN, password and account events are
 * re-raised as ClientUi event types, with PIN bytes decoded as UTF-8 into strings. Several
 * contract parameters have no counterpart on the proxy and are dropped, and a binding retry is
 * never offered.
 */
using System.Text;
using SolriRio.Common.Enums;
using SolriRio.Common.Localize;
using SolriRio.Common.PubSubMessages.ClientUi;
using SolriRio.Common.PubSubMessages.HwVault;
using ServiceLibrary.Implementation.Modules.CredentialProvider;
using ServiceLibrary.Implementation.Modules.CredentialProvider.Events;

namespace ServiceLibrary.Implementation.Modules.ClientUi
{
    /// <summary>
    /// Channel to the Credential Provider (<see cref="CredentialProviderProxy"/>).
    /// Its PIN (UTF-8 bytes → string), password and account answers are re-raised as <see cref="IClientUiOutboundChannel"/> events.
    /// </summary>
    internal sealed class CredentialProviderClientUiChannel : IClientUiOutboundChannel
    {
        private readonly CredentialProviderProxy _credentialProvider;

        public CredentialProviderClientUiChannel(CredentialProviderProxy credentialProvider)
        {
            _credentialProvider = credentialProvider ?? throw new ArgumentNullException(nameof(credentialProvider));
            // These subscriptions last for the channel's lifetime; the proxy's answers are
            // re-raised with this instance as sender.
            _credentialProvider.PinReceived      += OnCredentialProviderPinReceived;
            _credentialProvider.PasswordReceived += OnCredentialProviderPasswordReceived;
            _credentialProvider.AccountSelected  += OnCredentialProviderAccountSelected;
        }

        public event EventHandler<ClientUiPinReceivedEventArgs>? PinReceived;
        public event EventHandler<ClientUiPasswordReceivedEventArgs>? PasswordReceived;
        public event EventHandler<ClientUiAccountSelectedEventArgs>? AccountSelectionReceived;

        private void OnCredentialProviderPinReceived(object? sender, PinEventArgs e)
        {
            // Null or empty PIN bytes become an empty string rather than null, so a reply here
            // never takes the manager's null-PIN cancel path. A missing old PIN does stay null.
            string pin = e.Pin is { Length: > 0 } ? Encoding.UTF8.GetString(e.Pin) : string.Empty;
            string? oldPin = e.OldPin is { Length: > 0 } ? Encoding.UTF8.GetString(e.OldPin) : null;
            // DeviceId is carried as the id the manager uses to find the pending prompt.
            PinReceived?.Invoke(this, new ClientUiPinReceivedEventArgs(e.DeviceId, pin, oldPin));
        }

        private void OnCredentialProviderAccountSelected(object? sender, AccountSelectedEventArgs e)
        {
            AccountSelectionReceived?.Invoke(this, new ClientUiAccountSelectedEventArgs(e.AccountId));
        }

        public Task SendErrorAsync(string message) =>
            _credentialProvider.SendError(message);

        public Task SendNotificationAsync(string message, int level, double? closeTimeout) =>
            _credentialProvider.SendNotification(message, null, level, closeTimeout);

        /// <summary>
        /// Severity and title are dropped, so a failure is shown the same way as SendErrorAsync.
        /// </summary>
        public Task ReportFailureAsync(string message, NotificationsTypes severity, string? title) =>
            _credentialProvider.SendError(message);

        public Task ShowPinUiAsync(string deviceId, HwVaultPinPromptPurpose purpose, int minimumPinLength)
        {
            // Setup and ChangeRequired ask for a new PIN; ChangeRequiredWithCurrent sets only
            // askOldPin. Any other purpose asks for a plain PIN. The minimum length is not passed on.
            var (newPin, askOldPin) = purpose switch
            {
                HwVaultPinPromptPurpose.Setup => (true, false),
                HwVaultPinPromptPurpose.ChangeRequired => (true, false),
                HwVaultPinPromptPurpose.ChangeRequiredWithCurrent => (false, true),
                _ => (false, false),
            };
            return _credentialProvider.ShowPinUi(deviceId, newPin, askOldPin);
        }

        /// <summary>
        /// The proxy's hide calls take no id, so deviceId is not used by either hide method.
        /// </summary>
        public Task HidePinUiAsync(string deviceId) => _credentialProvider.HidePinUi();
        public Task ShowPasswordUiAsync(string deviceId) => _credentialProvider.ShowPasswordUi(deviceId);
        public Task HidePasswordUiAsync(string deviceId) => _credentialProvider.HidePasswordUi();

        private void OnCredentialProviderPasswordReceived(object? sender, PasswordEventArgs e)
        {
            PasswordReceived?.Invoke(this, new ClientUiPasswordReceivedEventArgs(e.DeviceId, e.Password));
        }

        public Task ShowAccountSelectionAsync(string promptText, IReadOnlyList<AccountListItem> items) =>
            _credentialProvider.ShowAccountList(promptText, string.Empty, items);

        public Task HideAccountSelectionAsync() =>
            _credentialProvider.HideAccountList();

        /// <summary>
        /// hwVaultId is not used; the prompt is a fixed localized message sent as a level 2
        /// notification.
        /// </summary>
        public Task ShowBindingPromptAsync(string hwVaultId) =>
            _credentialProvider.SendNotification(TranslationSource.Instance["HwVault.Binding.PressButton"], null, 2);

        /// <summary>
        /// Always false without asking the user, so the manager moves on to the next channel.
        /// </summary>
        public Task<bool> TryOfferBindingRetryAsync(
            string hwVaultId,
            HwVaultBindingOutcome outcome,
            TimeSpan answerWindow,
            CancellationToken cancellationToken) =>
            Task.FromResult(false);

        /// <summary>
        /// The outcome is ignored: every outcome sends the same level 2 notification with an empty
        /// message.
        /// </summary>
        public Task CompleteBindingPromptAsync(string hwVaultId, HwVaultBindingOutcome outcome) =>
            _credentialProvider.SendNotification(string.Empty, null, 2);
    }
}
