/*
 * Bridges the vault service to the desktop client over MetaPubSub: outgoing calls publish dialog,
 * notification and binding messages, and the PIN and binding-retry replies come back through
 * subscriptions made in the constructor. PIN replies surface as the PinReceived event, with a
 * cancelled dialog reported as a null PIN. Binding runs in order: ShowBindingPromptAsync marks a
 * vault id as open, TryOfferBindingRetryAsync may then offer a retry and wait for the answer, and
 * CompleteBindingPromptAsync publishes the outcome and clears the mark. Account selection and
 * password prompts are only logged.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using SolriRio.Common.Enums;
using SolriRio.Common.PubSubMessages;
using SolriRio.Common.PubSubMessages.ClientUi;
using SolriRio.Common.PubSubMessages.HwVault;
using SolriRio.Common.Utils;
using SolriRio.Common.Utils.WorkstationHelper;
using Meta.Lib.Modules.PubSub;
using Microsoft.Extensions.Logging;
using ServiceLibrary.Implementation.Modules.CredentialProvider;

namespace ServiceLibrary.Implementation.Modules.ClientUi
{
    /// <summary>
    /// Desktop implementation of the Client UI outbound channel.
    /// </summary>
    sealed class DesktopClientUiPubSubChannel : IClientUiOutboundChannel
    {
        readonly IMetaPubSub _metaPubSub;
        readonly IWorkstationHelper _workstationHelper;
        readonly ILogger<DesktopClientUiPubSubChannel> _log;

        // HwVaultIds with an open binding prompt; retry offers are only made for these.
        readonly ConcurrentDictionary<string, byte> _openBindingPrompts =
            new ConcurrentDictionary<string, byte>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Retry offers still waiting for an answer, at most one per vault id;
        /// TryOfferBindingRetryAsync adds and removes entries, OnBindingRetryAnswer completes them.
        /// </summary>
        readonly ConcurrentDictionary<string, TaskCompletionSource<bool>> _pendingRetryOffers =
            new ConcurrentDictionary<string, TaskCompletionSource<bool>>(StringComparer.OrdinalIgnoreCase);

        public DesktopClientUiPubSubChannel(
            IMetaPubSub metaPubSub,
            IWorkstationHelper workstationHelper,
            ILogger<DesktopClientUiPubSubChannel> log)
        {
            _metaPubSub = metaPubSub ?? throw new ArgumentNullException(nameof(metaPubSub));
            _workstationHelper = workstationHelper ?? throw new ArgumentNullException(nameof(workstationHelper));
            _log = log ?? throw new ArgumentNullException(nameof(log));

            // Each handler is wrapped by MetaPubSubUtils.GetSafeHandler together with the logger
            // before subscribing.
            _metaPubSub.Subscribe<HwVaultPinDialogCompletedMessage>(
                MetaPubSubUtils.GetSafeHandler<HwVaultPinDialogCompletedMessage>(
                    OnHwVaultPinDialogCompleted, _log));

            _metaPubSub.Subscribe<HwVaultPinDialogCancelledMessage>(
                MetaPubSubUtils.GetSafeHandler<HwVaultPinDialogCancelledMessage>(
                    OnHwVaultPinDialogCancelled, _log));

            _metaPubSub.Subscribe<HwVaultBindingRetryAnswerMessage>(
                MetaPubSubUtils.GetSafeHandler<HwVaultBindingRetryAnswerMessage>(
                    OnBindingRetryAnswer, _log));
        }

        public event EventHandler<ClientUiPinReceivedEventArgs> PinReceived;
        public event EventHandler<ClientUiAccountSelectedEventArgs> AccountSelectionReceived;
        public event EventHandler<ClientUiPasswordReceivedEventArgs> PasswordReceived;

        private Task OnHwVaultPinDialogCompleted(HwVaultPinDialogCompletedMessage msg)
        {
            PinReceived?.Invoke(this, new ClientUiPinReceivedEventArgs(
                msg.HwVaultId,
                msg.Pin,
                msg.OldPin));
            return Task.CompletedTask;
        }

        private Task OnHwVaultPinDialogCancelled(HwVaultPinDialogCancelledMessage msg)
        {
            // A cancelled dialog is passed on as a PinReceived with both PIN values null, so
            // subscribers must treat a null Pin as cancellation.
            PinReceived?.Invoke(this, new ClientUiPinReceivedEventArgs(
                msg.HwVaultId,
                null,
                null));
            return Task.CompletedTask;
        }

        public Task SendErrorAsync(string message)
        {
            return Task.CompletedTask;
        }

        public Task SendNotificationAsync(string message, int level, double? closeTimeout)
        {
            return Task.CompletedTask;
        }

        public Task ReportFailureAsync(string message, NotificationsTypes severity, string title)
        {
            // A null or empty message publishes nothing.
            if (string.IsNullOrEmpty(message))
            {
                return Task.CompletedTask;
            }

            // Warning, Informational and Success get their own factory call; any other severity,
            // including Error, falls through to an error notification.
            ShowNotificationMessage notificationMessage = severity switch
            {
                NotificationsTypes.Warning =>
                    ShowNotificationMessageFactory.GetWarningNotificationMessage(title, message, null),
                NotificationsTypes.Informational =>
                    ShowNotificationMessageFactory.GetInformationalNotificationMessage(title, message, null),
                NotificationsTypes.Success =>
                    ShowNotificationMessageFactory.GetSuccessNotificationMessage(title, message, null),

                _ => ShowNotificationMessageFactory.GetErrorNotificationMessage(title, message, null)
            };
            return MetaPubSubUtils.SafePublish(_metaPubSub, notificationMessage, _log);
        }

        public Task ShowPinUiAsync(string notificationId, HwVaultPinPromptPurpose purpose, int minimumPinLength)
        {
            // While the console session is locked the dialog is not published and the call still
            // completes normally.
            if (_workstationHelper.IsConsoleSessionLocked())
            {
                _log.LogDebug("PIN prompt for {HwVaultId} skipped: workstation is locked", notificationId);
                return Task.CompletedTask;
            }

            // A null id is sent as an empty string rather than failing.
            string hwVaultId = notificationId ?? string.Empty;
            var dialogMode = MapPinDialogMode(purpose);
            return MetaPubSubUtils.SafePublish(_metaPubSub,
                new ShowHwVaultPinDialogMessage(hwVaultId, dialogMode, minimumPinLength), _log);
        }

        public Task HidePinUiAsync(string notificationId)
        {
            string hwVaultId = notificationId ?? string.Empty;
            return MetaPubSubUtils.SafePublish(_metaPubSub,
                new CloseHwVaultPinDialogMessage(hwVaultId), _log);
        }

        public Task ShowAccountSelectionAsync(string promptText, IReadOnlyList<AccountListItem> items)
        {
            _log.LogDebug("Account selection of {ItemCount} item(s) skipped: no desktop surface for it",
                items?.Count ?? 0);
            return Task.CompletedTask;
        }

        public Task HideAccountSelectionAsync()
        {
            return Task.CompletedTask;
        }

        public Task ShowPasswordUiAsync(string notificationId)
        {
            _log.LogDebug("Password prompt for {NotificationId} skipped: no desktop surface for it", notificationId);
            return Task.CompletedTask;
        }

        public Task HidePasswordUiAsync(string notificationId)
        {
            return Task.CompletedTask;
        }

        public Task ShowBindingPromptAsync(string hwVaultId)
        {
            if (_workstationHelper.IsConsoleSessionLocked())
            {
                _log.LogDebug("Bind prompt for {HwVaultId} skipped: workstation is locked", hwVaultId);
                return Task.CompletedTask;
            }

            // The vault id is marked open only when the prompt is actually published, so after a
            // locked-session skip both retry offers and completion do nothing for this id. The
            // value stored is a placeholder; only the key matters.
            _openBindingPrompts[hwVaultId] = 0;
            var message = new HwVaultBindingButtonPromptMessage
            {
                HwVaultId = hwVaultId,
            };
            return MetaPubSubUtils.SafePublish(_metaPubSub, message, _log);
        }

        public async Task<bool> TryOfferBindingRetryAsync(
            string hwVaultId,
            HwVaultBindingOutcome outcome,
            TimeSpan answerWindow,
            CancellationToken cancellationToken)
        {
            // Only vault ids with an open binding prompt may get a retry offer; others get false
            // at once.
            if (!_openBindingPrompts.ContainsKey(hwVaultId))
            {
                return false;
            }

            // Continuations run asynchronously so that TrySetResult in OnBindingRetryAnswer does
            // not run this method's remaining code inline on the pubsub handler.
            var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            // This check is kept outside the try so that a duplicate call returns without reaching
            // the finally, which would otherwise remove the offer that is still pending.
            if (!_pendingRetryOffers.TryAdd(hwVaultId, tcs))
            {
                _log.LogWarning("Bind retry offer already pending for {HwVaultId}", hwVaultId);
                return false;
            }

            try
            {
                var offer = new HwVaultBindingRetryOfferMessage
                {
                    HwVaultId = hwVaultId,
                    Outcome = outcome,
                };
                await MetaPubSubUtils.SafePublish(_metaPubSub, offer, _log);

                // WaitAsync throws TimeoutException once answerWindow elapses and
                // OperationCanceledException if the token fires; both are turned into false below.
                // For example, with a 30 second window and no answer, the method returns false
                // after about 30 seconds.
                return await tcs.Task.WaitAsync(answerWindow, cancellationToken);
            }
            catch (TimeoutException)
            {
                _log.LogInformation("Bind retry offer for {HwVaultId} expired unanswered", hwVaultId);
                return false;
            }
            catch (OperationCanceledException)
            {
                _log.LogInformation("Bind retry offer for {HwVaultId} canceled", hwVaultId);
                return false;
            }
            finally
            {
                // Removing the entry on every exit path lets a later call make a new offer for the
                // same vault id and makes late answers to this offer be ignored.
                _pendingRetryOffers.TryRemove(hwVaultId, out _);
            }
        }

        public Task CompleteBindingPromptAsync(string hwVaultId, HwVaultBindingOutcome outcome)
        {
            // TryRemove means the result is published at most once per opened prompt; a second
            // completion, or one for a prompt never shown, is a no-op.
            if (!_openBindingPrompts.TryRemove(hwVaultId, out _))
            {
                return Task.CompletedTask;
            }

            var message = new HwVaultBindingResultMessage
            {
                HwVaultId = hwVaultId,
                Outcome = outcome,
            };
            return MetaPubSubUtils.SafePublish(_metaPubSub, message, _log);
        }

        private Task OnBindingRetryAnswer(HwVaultBindingRetryAnswerMessage msg)
        {
            // Answers with no matching pending offer are dropped, and TrySetResult ignores any
            // answer after the first.
            if (_pendingRetryOffers.TryGetValue(msg.HwVaultId, out var tcs))
            {
                tcs.TrySetResult(msg.Retry);
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Setup asks for the PIN twice with confirmation; the two change purposes map to their
        /// matching modes, and every other purpose just asks for the PIN once.
        /// </summary>
        private static HwVaultPinDialogMode MapPinDialogMode(HwVaultPinPromptPurpose purpose) => purpose switch
        {
            HwVaultPinPromptPurpose.Setup => HwVaultPinDialogMode.WithConfirm,
            HwVaultPinPromptPurpose.ChangeRequired => HwVaultPinDialogMode.ChangeRequired,
            HwVaultPinPromptPurpose.ChangeRequiredWithCurrent => HwVaultPinDialogMode.ChangeRequiredWithCurrent,

            _ => HwVaultPinDialogMode.EnterOnly,
        };
    }
}
