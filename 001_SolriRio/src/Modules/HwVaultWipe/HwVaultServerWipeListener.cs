/*
 * Turns service-side requests to wipe an HwVault into one dialog per vault id and reports the
 * user's choice back to the service. Each incoming message is handed to RunOnUi, and Show creates
 * the dialog and records it in _open. ShowAsync removes that entry when the dialog closes and
 * sends a cancel answer if the user never pressed start. A later finished message writes the
 * outcome into the still-open dialog, and a disconnect marks every open dialog indeterminate and
 * hides it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using SolriRio.Common.HwVault;
using SolriRio.Common.PubSubMessages.HwVault;
using SolriRio.Common.Utils;
using SolriRio.Core.Modules.ServiceProxy.Messages;
using SolriRio.Modules.DialogFactory;
using SolriRio.Views.Dialogs;
using Meta.Lib.Modules.PubSubPipe;
using Microsoft.Extensions.Logging;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml.Controls;

namespace SolriRio.Modules.HwVaultWipe
{
    /// <summary>
    /// Shows a wipe dialog when the service asks the client to wipe an HwVault on an administrator's request.
    /// <see cref="HwVaultServerWipeAnswerMessage"/> tells the service whether the user started or cancelled the wipe.
    /// </summary>
    public sealed class HwVaultServerWipeListener : IHwVaultServerWipeListener
    {
        private readonly IPubSubPipeClient _pubSubPipeClient;
        private readonly IDialogFactory _dialogFactory;
        private readonly ILogger<HwVaultServerWipeListener> _logger;
        /// <summary>
        /// Open wipe dialogs keyed by vault id, compared exactly by ordinal. Show refuses a second
        /// request while an entry for that id exists, so there is at most one dialog per id.
        /// </summary>
        private readonly Dictionary<string, HwVaultWipeDialog> _open =
            new(StringComparer.Ordinal);

        public HwVaultServerWipeListener(IPubSubPipeClient pubSubPipeClient,
                                         IDialogFactory dialogFactory,
                                         ILogger<HwVaultServerWipeListener> logger)
        {
            _pubSubPipeClient = pubSubPipeClient ?? throw new ArgumentNullException(nameof(pubSubPipeClient));
            _dialogFactory = dialogFactory ?? throw new ArgumentNullException(nameof(dialogFactory));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));

            // The handlers are wrapped by GetSafeHandler together with the logger. Each one
            // returns a completed task at once and does its dialog work through RunOnUi.
            pubSubPipeClient.MetaPubSub.Subscribe<HwVaultServerWipeRequestedMessage>(
                MetaPubSubUtils.GetSafeHandler<HwVaultServerWipeRequestedMessage>(OnRequested, _logger));
            pubSubPipeClient.MetaPubSub.Subscribe<HwVaultServerWipeFinishedMessage>(
                MetaPubSubUtils.GetSafeHandler<HwVaultServerWipeFinishedMessage>(OnFinished, _logger));
            // When the service disconnects its answer can never arrive, so the open dialogs are closed here.
            pubSubPipeClient.MetaPubSub.Subscribe<ConnectionServiceChangedMessage>(
                MetaPubSubUtils.GetSafeHandler<ConnectionServiceChangedMessage>(OnServiceChanged, _logger));
        }

        /// <summary>
        /// Only Completed maps to success; every other outcome the service reports is shown as not
        /// confirmed.
        /// </summary>
        internal static HwVaultWipeFlowResult ToFlowResult(HwVaultServerWipeOutcome outcome) =>
            outcome == HwVaultServerWipeOutcome.Completed
                ? HwVaultWipeFlowResult.Wiped
                : HwVaultWipeFlowResult.NotConfirmed;

        private Task OnRequested(HwVaultServerWipeRequestedMessage msg)
        {
            RunOnUi(() => Show(msg.HwVaultId));
            return Task.CompletedTask;
        }

        private Task OnFinished(HwVaultServerWipeFinishedMessage msg)
        {
            RunOnUi(() =>
            {
                // A finished message for a vault with no open dialog, such as one the user has
                // already closed, is only logged.
                if (!_open.TryGetValue(msg.HwVaultId, out var dialog))
                {
                    _logger.LogInformation("Server wipe for {VaultId} finished as {Outcome} with no dialog open; ignoring.",
                        msg.HwVaultId, msg.Outcome);
                    return;
                }
                // The dialog is not hidden here, so it stays open showing the mapped result, and
                // its entry stays in _open until ShowAsync sees it close.
                dialog.ViewModel.SetResult(ToFlowResult(msg.Outcome));
            });
            return Task.CompletedTask;
        }

        private Task OnServiceChanged(ConnectionServiceChangedMessage msg)
        {
            // A connect notification needs no action; only a disconnect touches the dialogs.
            if (msg.IsConnected)
                return Task.CompletedTask;

            RunOnUi(() =>
            {
                // ToList takes a snapshot of the values, so the loop does not enumerate _open
                // itself while entries for closing dialogs are removed.
                foreach (var dialog in _open.Values.ToList())
                {
                    // The result is set before ForceHide, so the view model already holds
                    // Indeterminate when ShowAsync resumes and checks IsAwaitingStart.
                    dialog.ViewModel.SetResult(HwVaultWipeFlowResult.Indeterminate);
                    dialog.ForceHide();
                }
            });
            return Task.CompletedTask;
        }

        private void Show(string vaultId)
        {
            // A repeated request for the same vault is dropped rather than stacking a second
            // dialog.
            if (_open.ContainsKey(vaultId))
            {
                _logger.LogInformation("Server wipe requested for {VaultId} while its dialog is already open; ignoring.",
                    vaultId);
                return;
            }

            var dialog = _dialogFactory.GetHwVaultWipeDialog(
                HwVaultWipeReason.RequestedByAdministrator,
                RangingDongleVaultId.IsDongleVault(vaultId));
            dialog.PrimaryButtonClick += (_, args) => OnStartClicked(vaultId, dialog, args);
            // The dialog is registered before ShowAsync starts, so a finished or disconnect
            // message that arrives while it is up can find it.
            _open[vaultId] = dialog;

            // This call is not awaited. ShowAsync resumes after the dialog closes, logs any error
            // from showing it, cleans up _open and sends the cancel answer.
            _ = ShowAsync(vaultId, dialog);
        }

        private void OnStartClicked(string vaultId, HwVaultWipeDialog dialog, ContentDialogButtonClickEventArgs args)
        {
            // Cancelling the click keeps the dialog open, so it can show the wipe and the outcome
            // that a later finished message sets.
            args.Cancel = true;
            // Clicks made when the view model is not awaiting start send no answer to the service.
            if (!dialog.ViewModel.IsAwaitingStart)
                return;

            dialog.ViewModel.BeginWipe();
            _ = AnswerAsync(vaultId, start: true);
        }

        private async Task ShowAsync(string vaultId, HwVaultWipeDialog dialog)
        {
            try
            {
                await dialog.ShowAsync();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Server wipe dialog for {VaultId} could not be shown.", vaultId);
            }
            finally
            {
                // The entry is removed only if it still refers to this dialog, so a different
                // dialog registered under the same id is left in place.
                if (_open.TryGetValue(vaultId, out var current) && ReferenceEquals(current, dialog))
                    _open.Remove(vaultId);
            }

            // Closing before the user started is a cancel; afterwards the progress is the service's to report.
            if (dialog.ViewModel.IsAwaitingStart)
                await AnswerAsync(vaultId, start: false);
        }

        /// <summary>
        /// Logs the choice and publishes it to the service: start is true after the primary button
        /// and false when the dialog closed before that.
        /// </summary>
        private async Task AnswerAsync(string vaultId, bool start)
        {
            _logger.LogInformation("Server wipe for {VaultId}: the user {Answer} it.",
                vaultId, start ? "started" : "cancelled");

            await _pubSubPipeClient.SafePublishOnServer(
                new HwVaultServerWipeAnswerMessage { HwVaultId = vaultId, Start = start }, _logger);
        }

        private static void RunOnUi(Action action)
        {
            // When App.MainWindow or its dispatcher is null, the action is dropped.
            DispatcherQueue dispatcher = App.MainWindow?.DispatcherQueue;
            if (dispatcher is null)
                return; // The UI is gone with the app; there is nothing left to prompt.

            // The action runs inline when the caller is already on the UI thread; otherwise it is
            // queued on the dispatcher.
            if (dispatcher.HasThreadAccess)
                action();
            else
                dispatcher.TryEnqueue(() => action());
        }
    }
}
