/*
 * Runs a user-started HwVault wipe from confirmation to outcome. WipeAsync first asks for
 * confirmation. It then shows the wipe dialog without awaiting it, while RunWipeAsync calls the
 * session client and maps its reply or exception to a result. A subscription to connection
 * changes, held only for the length of the call, forces the dialog shut if the service
 * disconnects, and the result is then reported as indeterminate. The result is written into the
 * dialog and returned only after the dialog has closed.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using SolriRio.Common.HwVault;
using SolriRio.Common.PubSubMessages.HwVault;
using SolriRio.Common.Utils;
using SolriRio.Core.Modules.HwVault;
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
    /// Drives the in-app HwVault wipe: confirm, present the wipe dialog, run the wipe through the session
    /// client and return the outcome to the caller.
    /// </summary>
    internal sealed class HwVaultWipeFlow : IHwVaultWipeFlow
    {
        private readonly IDialogFactory _dialogFactory;
        private readonly IPubSubPipeClient _pubSubPipeClient;
        private readonly ILogger<HwVaultWipeFlow> _logger;

        public HwVaultWipeFlow(IDialogFactory dialogFactory,
                               IPubSubPipeClient pubSubPipeClient,
                               ILogger<HwVaultWipeFlow> logger)
        {
            _dialogFactory = dialogFactory ?? throw new ArgumentNullException(nameof(dialogFactory));
            _pubSubPipeClient = pubSubPipeClient ?? throw new ArgumentNullException(nameof(pubSubPipeClient));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        public async Task<HwVaultWipeFlowResult> WipeAsync(HwVaultDeviceDto device,
                                                            IHwVaultSessionClient client,
                                                            HwVaultWipeReason reason = HwVaultWipeReason.UserInitiated,
                                                            CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(device);
            ArgumentNullException.ThrowIfNull(client);

            // A null DeviceName falls back to the device id for display.
            var deviceName = device.DeviceName ?? device.DeviceId;

            // Whether the vault is reached through the Dongle; the dialogs word the wipe accordingly.
            var pairedThroughDongle = RangingDongleVaultId.IsDongleVault(device.DeviceId);

            // Confirm first, unconditionally: always a destructive action.
            var confirmed = await _dialogFactory.ConfirmWipeHwVaultAsync(deviceName, reason, pairedThroughDongle);
            // Any result other than the primary button, including Secondary or None, counts as a
            // cancel; nothing is wiped and no subscription has been made yet.
            if (confirmed != ContentDialogResult.Primary)
            {
                _logger.LogInformation("HwVault wipe cancelled at confirmation for {HwVault} (reason {Reason}).",
                    device.ToVaultId(), reason);
                return HwVaultWipeFlowResult.Cancelled;
            }

            // The dialog is shown while the wipe runs and follows it to the outcome.
            var dialog = _dialogFactory.GetHwVaultWipeDialog(reason, pairedThroughDongle);
            // The dispatcher is taken from the calling thread, so the connection handler can move
            // the close back there. It is null when the caller's thread has no DispatcherQueue.
            var dispatcher = DispatcherQueue.GetForCurrentThread();

            // If the service disconnects, its answer cannot arrive; the dialog is closed and the outcome
            // is reported as indeterminate.
            var serviceLost = false;
            Task OnConnectionChanged(ConnectionServiceChangedMessage msg)
            {
                if (msg.IsConnected)
                    return Task.CompletedTask;

                // The flag is set before hiding, so that once RunWipeAsync returns, WipeAsync
                // replaces whatever result the wipe produced.
                serviceLost = true;
                ForceHideOnUiThread(dispatcher, dialog);
                return Task.CompletedTask;
            }
            // The wrapped handler is kept so the same delegate is unsubscribed below.
            var onConnectionChanged = MetaPubSubUtils.GetSafeHandler<ConnectionServiceChangedMessage>(OnConnectionChanged, _logger);
            // The subscription is made only after confirmation, and the finally below removes it
            // on every exit.
            _pubSubPipeClient.MetaPubSub.Subscribe<ConnectionServiceChangedMessage>(onConnectionChanged);

            try
            {
                // The task is not awaited yet: the dialog is shown while the wipe runs and is
                // awaited only after the result has been set.
                var shown = dialog.ShowAsync().AsTask();

                var (result, unpairSucceeded) = await RunWipeAsync(client, device.ToVaultId(), cancellationToken);

                // A disconnect during the wipe overrides the reply, so even a Wiped result becomes
                // Indeterminate.
                if (serviceLost)
                    result = HwVaultWipeFlowResult.Indeterminate;

                dialog.ViewModel.SetResult(result, unpairSucceeded);
                // For Indeterminate the code closes the dialog so that await shown completes. For
                // any other result the method waits until the user closes the dialog.
                if (result == HwVaultWipeFlowResult.Indeterminate)
                    ForceHideOnUiThread(dispatcher, dialog);

                // An exception from showing the dialog surfaces here, after the wipe has already
                // run; the finally still unsubscribes.
                await shown;
                return result;
            }
            finally
            {
                // The unsubscribe uses the same wrapped delegate that was subscribed, so the
                // handler does not outlive this call.
                _pubSubPipeClient.MetaPubSub.Unsubscribe<ConnectionServiceChangedMessage>(onConnectionChanged);
            }
        }

        /// <summary>
        /// Maps the client's reply to a flow result, plus whether the Windows pairing was removed;
        /// that flag is only set on success. For example, a WipeNotConfirmed failure maps to
        /// (NotConfirmed, null) and a timeout maps to (Indeterminate, null).
        /// </summary>
        private async Task<(HwVaultWipeFlowResult Result, bool? UnpairSucceeded)> RunWipeAsync(
            IHwVaultSessionClient client, string vaultId, CancellationToken cancellationToken)
        {
            try
            {
                var wipe = await client.WipeAsync(cancellationToken);
                if (wipe.IsSuccess)
                {
                    var unpairSucceeded = wipe.Value;
                    // Only an explicit false takes the warning; any other value is logged as a
                    // full wipe and unpair.
                    if (unpairSucceeded == false)
                        _logger.LogWarning("HwVault wiped but its Windows pairing was not removed: {HwVault}. The user has to remove it by hand.", vaultId);
                    else
                        _logger.LogInformation("HwVault wiped and unpaired: {HwVault}.", vaultId);
                    return (HwVaultWipeFlowResult.Wiped, unpairSucceeded);
                }

                // A failed reply whose Failure is null falls through to Failed.
                if (wipe.Failure?.Code == HwVaultIpcErrorCode.WipeNotConfirmed)
                {
                    // The wipe was not confirmed by the button press on the vault.
                    _logger.LogInformation("HwVault wipe not confirmed by button press: {HwVault}.", vaultId);
                    return (HwVaultWipeFlowResult.NotConfirmed, null);
                }

                _logger.LogWarning("HwVault wipe failed for {HwVault}: {Code}", vaultId, wipe.Failure?.Code);
                return (HwVaultWipeFlowResult.Failed, null);
            }
            catch (OperationCanceledException)
            {
                // Cancellation, including through the token, is reported as Indeterminate and not
                // logged.
                return (HwVaultWipeFlowResult.Indeterminate, null);
            }
            catch (TimeoutException ex)
            {
                _logger.LogWarning(ex, "HwVault wipe timed out awaiting the service reply for {HwVault}.", vaultId);
                // A timeout waiting for the service is Indeterminate rather than Failed, the same
                // as a disconnect.
                return (HwVaultWipeFlowResult.Indeterminate, null);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "HwVault wipe IPC threw for {HwVault}.", vaultId);
                // Any other exception maps to Failed. This handler must stay after the two
                // specific catches, because it would otherwise take their exceptions.
                return (HwVaultWipeFlowResult.Failed, null);
            }
        }

        private static void ForceHideOnUiThread(DispatcherQueue dispatcher, HwVaultWipeDialog dialog)
        {
            // ContentDialog is a XAML object owned by the UI thread; closing it from the service message
            // handler's thread throws.
            if (dispatcher is not null && !dispatcher.HasThreadAccess)
                dispatcher.TryEnqueue(dialog.ForceHide);
            else
                dialog.ForceHide();
        }
    }
}
