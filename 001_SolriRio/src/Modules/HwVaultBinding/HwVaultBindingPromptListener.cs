/*
 * Shows one vault-binding dialog at a time for button prompts pushed over the pub/sub pipe, and
 * sends the user's answer to any retry offer back to the server. All four handlers hand their work
 * to RunOnUi, so the three state fields are read and written only inside dispatcher callbacks. A
 * prompt opens the dialog. A retry offer for the same vault records a pending offer and shows it
 * in the dialog. The dialog's retry button or its closing answers that offer once through
 * AnswerRetry. A final result or loss of the service connection clears the pending offer. Messages
 * for any other vault are ignored, except retry offers, which are declined at once.
 */
using System;
using System.Threading.Tasks;
using SolriRio.Common.PubSubMessages.HwVault;
using SolriRio.Common.Utils;
using SolriRio.Core.Modules.ServiceProxy.Messages;
using SolriRio.Modules.DialogFactory;
using SolriRio.Views.Dialogs;
using Meta.Lib.Modules.PubSubPipe;
using Microsoft.Extensions.Logging;
using Microsoft.UI.Dispatching;
using Windows.Foundation;

namespace SolriRio.Modules.HwVaultBinding
{
    public sealed class HwVaultBindingPromptListener : IHwVaultBindingPromptListener
    {
        private readonly IPubSubPipeClient _pubSubPipeClient;
        private readonly IDialogFactory _dialogFactory;
        private readonly ILogger<HwVaultBindingPromptListener> _logger;

        /// <summary>
        /// The open dialog, or null; while it is set, new prompts are turned away.
        /// </summary>
        private HwVaultBindDialog? _current;
        /// <summary>
        /// Vault the open dialog belongs to. Retry offers and results are matched against it by
        /// ordinal string comparison.
        /// </summary>
        private string? _currentVaultId;
        /// <summary>
        /// Non-null only while a retry offer awaits an answer. AnswerRetry publishes only when the
        /// id matches and then clears it, so each offer gets at most one answer.
        /// </summary>
        private string? _pendingRetryVaultId;

        public HwVaultBindingPromptListener(
            IPubSubPipeClient pubSubPipeClient,
            IDialogFactory dialogFactory,
            ILogger<HwVaultBindingPromptListener> logger)
        {
            _pubSubPipeClient = pubSubPipeClient ?? throw new ArgumentNullException(nameof(pubSubPipeClient));
            _dialogFactory = dialogFactory ?? throw new ArgumentNullException(nameof(dialogFactory));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));

            pubSubPipeClient.MetaPubSub.Subscribe<HwVaultBindingButtonPromptMessage>(
                MetaPubSubUtils.GetSafeHandler<HwVaultBindingButtonPromptMessage>(OnButtonPrompt, _logger));
            pubSubPipeClient.MetaPubSub.Subscribe<HwVaultBindingRetryOfferMessage>(
                MetaPubSubUtils.GetSafeHandler<HwVaultBindingRetryOfferMessage>(OnRetryOffer, _logger));
            pubSubPipeClient.MetaPubSub.Subscribe<HwVaultBindingResultMessage>(
                MetaPubSubUtils.GetSafeHandler<HwVaultBindingResultMessage>(OnResult, _logger));
            pubSubPipeClient.MetaPubSub.Subscribe<ConnectionServiceChangedMessage>(
                MetaPubSubUtils.GetSafeHandler<ConnectionServiceChangedMessage>(OnServiceChanged, _logger));
        }

        private Task OnServiceChanged(ConnectionServiceChangedMessage msg)
        {
            // Only a lost connection matters here. Clearing the pending offer first means that if
            // hiding the dialog raises Closed, AnswerRetry publishes nothing.
            if (msg.IsConnected)
                return Task.CompletedTask;

            RunOnUi(() =>
            {
                _pendingRetryVaultId = null;
                _current?.ForceHide();
            });

            return Task.CompletedTask;
        }

        private Task OnButtonPrompt(HwVaultBindingButtonPromptMessage msg)
        {
            RunOnUi(() =>
            {
                // A second prompt is dropped, not queued, and gets no reply.
                if (_current is not null)
                {
                    _logger.LogWarning(
                        "Bind prompt for {VaultId} while a bind dialog is already open; ignoring.", msg.HwVaultId);
                    return;
                }

                var dialog = _dialogFactory.GetHwVaultBindDialog();
                _current = dialog;
                _currentVaultId = msg.HwVaultId;

                // Sends retry=true. If Closed fires afterwards, its retry=false call finds the
                // pending offer already cleared and sends nothing.
                dialog.RetryRequested += (_, _) => AnswerRetry(msg.HwVaultId, retry: true);
                // Declines any offer still unanswered, then frees the slot so the next prompt can
                // open a dialog.
                dialog.Closed += (_, _) =>
                {
                    AnswerRetry(msg.HwVaultId, retry: false);
                    _current = null;
                    _currentVaultId = null;
                };

                // The show task is not awaited, so the handler returns while the dialog is still
                // open.
                _ = dialog.ShowAsync();
            });

            return Task.CompletedTask;
        }

        private Task OnRetryOffer(HwVaultBindingRetryOfferMessage msg)
        {
            RunOnUi(() =>
            {
                // A mismatched or orphaned offer is answered with retry=false immediately instead
                // of being left pending.
                if (_current is null || _currentVaultId != msg.HwVaultId)
                {
                    _logger.LogInformation(
                        "Bind retry offer for {VaultId} with no matching dialog open; declining.", msg.HwVaultId);
                    _ = PublishRetryAnswerAsync(msg.HwVaultId, retry: false);
                    return;
                }

                _pendingRetryVaultId = msg.HwVaultId;
                // The answer arrives later through the RetryRequested or Closed handlers.
                _current.ViewModel.SetResult(msg.Outcome, isRetryOffered: true);
            });

            return Task.CompletedTask;
        }

        private void AnswerRetry(string vaultId, bool retry)
        {
            if (_pendingRetryVaultId != vaultId)
                return;

            _pendingRetryVaultId = null;
            _ = PublishRetryAnswerAsync(vaultId, retry);
        }

        private Task PublishRetryAnswerAsync(string vaultId, bool retry)
        {
            _logger.LogInformation("Bind retry offer for {VaultId} answered: retry={Retry}.", vaultId, retry);
            // Both callers discard the returned task.
            return _pubSubPipeClient.SafePublishOnServer(
                new HwVaultBindingRetryAnswerMessage { HwVaultId = vaultId, Retry = retry }, _logger);
        }

        private Task OnResult(HwVaultBindingResultMessage msg)
        {
            RunOnUi(() =>
            {
                if (_current is null || _currentVaultId != msg.HwVaultId)
                {
                    _logger.LogInformation(
                        "Bind result ({Outcome}) for {VaultId} with no matching dialog open.", msg.Outcome, msg.HwVaultId);
                    return;
                }

                // A final result replaces any open offer, so closing the dialog afterwards sends
                // no retry answer.
                _pendingRetryVaultId = null;
                _current.ViewModel.SetResult(msg.Outcome, isRetryOffered: false);
            });

            return Task.CompletedTask;
        }

        private static void RunOnUi(Action action)
        {
            DispatcherQueue? dispatcher = App.MainWindow?.DispatcherQueue;
            // Without a main window or dispatcher, the action is dropped silently.
            if (dispatcher is null)
                return;

            // On the UI thread the action runs inline; otherwise it is queued, and the TryEnqueue
            // result is not checked.
            if (dispatcher.HasThreadAccess)
            {
                action();
                return;
            }

            dispatcher.TryEnqueue(DispatcherQueuePriority.Normal, () => action());
        }
    }
}
