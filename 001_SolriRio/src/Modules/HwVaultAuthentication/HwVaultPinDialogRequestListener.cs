using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using SolriRio.Common.PubSubMessages.ClientUi;
using SolriRio.Common.Utils;
using SolriRio.Modules.DialogFactory;
using SolriRio.Views.Dialogs;
using Meta.Lib.Modules.PubSubPipe;
using Microsoft.Extensions.Logging;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml.Controls;

namespace SolriRio.Modules.HwVaultAuthentication
{
    /// <summary>
    /// Shows the PIN dialog the service asks for (<see cref="ShowHwVaultPinDialogMessage"/>) and answers
    /// with the PIN (<see cref="HwVaultPinDialogCompletedMessage"/>) or the cancel
    /// (<see cref="HwVaultPinDialogCancelledMessage"/>); a dialog the service closes
    /// (<see cref="CloseHwVaultPinDialogMessage"/>) sends no answer.
    /// </summary>
    public sealed class HwVaultPinDialogRequestListener : IHwVaultPinDialogRequestListener
    {
        private readonly IPubSubPipeClient _pubSubPipeClient;
        private readonly IDialogFactory _dialogFactory;
        private readonly ILogger<HwVaultPinDialogRequestListener> _logger;
        /// <summary>
        /// Open dialogs keyed by the prompt's vault id; only touched on the UI thread.
        /// </summary>
        private readonly Dictionary<string, HwVaultPinDialog> _open = new(StringComparer.Ordinal);

        public HwVaultPinDialogRequestListener(
            IPubSubPipeClient pubSubPipeClient,
            IDialogFactory dialogFactory,
            ILogger<HwVaultPinDialogRequestListener> logger)
        {
            _pubSubPipeClient = pubSubPipeClient ?? throw new ArgumentNullException(nameof(pubSubPipeClient));
            _dialogFactory = dialogFactory ?? throw new ArgumentNullException(nameof(dialogFactory));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        public async Task InitializeAsync()
        {
            await _pubSubPipeClient.TrySubscribeOnServer<ShowHwVaultPinDialogMessage>();
            _pubSubPipeClient.MetaPubSub.Subscribe<ShowHwVaultPinDialogMessage>(
                MetaPubSubUtils.GetSafeHandler<ShowHwVaultPinDialogMessage>(OnShow, _logger));

            await _pubSubPipeClient.TrySubscribeOnServer<CloseHwVaultPinDialogMessage>();
            _pubSubPipeClient.MetaPubSub.Subscribe<CloseHwVaultPinDialogMessage>(
                MetaPubSubUtils.GetSafeHandler<CloseHwVaultPinDialogMessage>(OnClose, _logger));
        }

        private Task OnShow(ShowHwVaultPinDialogMessage msg)
        {
            RunOnUi(() =>
            {
                // The service holds one prompt per vault; a repeat keeps the dialog already open.
                if (_open.ContainsKey(msg.HwVaultId))
                {
                    _logger.LogInformation("PIN prompt for {VaultId} while its dialog is already open; ignoring.", msg.HwVaultId);
                    return;
                }

                var dialog = _dialogFactory.GetHwVaultPinDialog(msg.Mode, msg.MinimumPinLength);
                _open[msg.HwVaultId] = dialog;
                _ = ShowAsync(msg.HwVaultId, dialog);
            });
            return Task.CompletedTask;
        }

        private Task OnClose(CloseHwVaultPinDialogMessage msg)
        {
            RunOnUi(() =>
            {
                // Untracked first, so the closing dialog sends no answer.
                if (_open.Remove(msg.HwVaultId, out var dialog))
                    dialog.Hide();
            });
            return Task.CompletedTask;
        }

        private async Task ShowAsync(string vaultId, HwVaultPinDialog dialog)
        {
            var result = ContentDialogResult.None;
            try
            {
                result = await dialog.ShowAsync();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "PIN dialog for {VaultId} could not be shown.", vaultId);
            }

            if (!_open.TryGetValue(vaultId, out var current) || !ReferenceEquals(current, dialog))
                return;
            _open.Remove(vaultId);

            // The dialog closes on its primary button only with a valid entry.
            if (result == ContentDialogResult.Primary
                && dialog.ViewModel.TryGetResultOnPrimaryClick(out var pin, out var currentPin, out _))
            {
                await _pubSubPipeClient.SafePublishOnServer(new HwVaultPinDialogCompletedMessage(vaultId, pin, currentPin), _logger);
                return;
            }

            _logger.LogInformation("PIN dialog for {VaultId} cancelled by the user.", vaultId);
            await _pubSubPipeClient.SafePublishOnServer(new HwVaultPinDialogCancelledMessage(vaultId), _logger);
        }

        private static void RunOnUi(Action action)
        {
            // Null once the main window is gone; the prompt is then dropped and the service's wait times out.
            DispatcherQueue? dispatcher = App.MainWindow?.DispatcherQueue;
            if (dispatcher is null)
                return;

            if (dispatcher.HasThreadAccess)
                action();
            else
                dispatcher.TryEnqueue(() => action());
        }
    }
}
