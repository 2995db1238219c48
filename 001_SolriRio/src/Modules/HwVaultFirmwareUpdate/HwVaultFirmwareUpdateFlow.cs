/*
 * Runs one firmware update for a single vault, from first plan query to reconnect, through a modal
 * dialog that it keeps in step with messages from the background service. UpdateAsync subscribes
 * local handlers and asks the service for the update message types. It then queries the update
 * plan and opens the dialog either at confirmation or at a USB-wait page that polls until the
 * vault becomes usable. After the user confirms, it requests the start, awaits a completed message
 * for this vault and, on success, waits a bounded time for the vault to reconnect. Handlers only
 * complete task sources or push UI changes, and the finally block unhooks all of them.
 */
using SolriRio.Common.HwVault;
using SolriRio.Common.PubSubMessages.HwVault;
using SolriRio.Common.PubSubMessages.ServiceProperties;
using SolriRio.Common.Utils;
using SolriRio.Core.Modules.HwVault;
using SolriRio.Core.Modules.ServiceProxy.Messages;
using SolriRio.Modules.DialogFactory;
using SolriRio.Views.Dialogs;
using Meta.Lib.Modules.PubSub;
using Meta.Lib.Modules.PubSubPipe;
using Microsoft.Extensions.Logging;
using Microsoft.UI.Dispatching;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace SolriRio.Modules.HwVaultFirmwareUpdate
{
    // Drives the desktop-side flow for a HwVault firmware update.
    internal sealed class HwVaultFirmwareUpdateFlow : IHwVaultFirmwareUpdateFlow
    {
        // How long the page waits for the vault to reconnect once the update has completed.
        private static readonly TimeSpan ReconnectTimeout = TimeSpan.FromSeconds(30);

        // How often the page asks again whether a vault that cannot update has become usable.
        private static readonly TimeSpan UsbPollInterval = TimeSpan.FromSeconds(1);

        private readonly IDialogFactory _dialogFactory;
        private readonly IPubSubPipeClient _pubSubPipeClient;
        private readonly ILogger<HwVaultFirmwareUpdateFlow> _logger;

        /// <summary>
        /// All three dependencies are mandatory; a null one throws at construction.
        /// </summary>
        public HwVaultFirmwareUpdateFlow(
            IDialogFactory dialogFactory,
            IPubSubPipeClient pubSubPipeClient,
            ILogger<HwVaultFirmwareUpdateFlow> logger)
        {
            _dialogFactory = dialogFactory ?? throw new ArgumentNullException(nameof(dialogFactory));
            _pubSubPipeClient = pubSubPipeClient ?? throw new ArgumentNullException(nameof(pubSubPipeClient));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        // Returns the outcome of the attempt. Closing the dialog is HwVaultFirmwareUpdateOutcome.Cancelled.
        public async Task<HwVaultFirmwareUpdateOutcome> UpdateAsync(
            HwVaultDeviceDto device,
            IHwVaultSessionClient client,
            string firmwareId,
            CancellationToken cancellationToken = default)
        {
            // These checks run before any subscription or dialog exists, so a null argument throws
            // with nothing to unwind.
            ArgumentNullException.ThrowIfNull(device);
            ArgumentNullException.ThrowIfNull(client);
            ArgumentNullException.ThrowIfNull(firmwareId);

            // Every service message is filtered against this id, so updates for other vaults never
            // touch this dialog.
            var vaultId = device.DeviceId;

            var dialog = _dialogFactory.GetHwVaultFirmwareUpdateDialog();
            // Returns null when the calling thread has no dispatcher queue; OnUiThread then runs
            // dialog updates inline.
            var dispatcher = DispatcherQueue.GetForCurrentThread();
            var meta = _pubSubPipeClient.MetaPubSub;

            // First result wins: a matching completed message or a synthesized Failed on service
            // disconnect. RunContinuationsAsynchronously keeps the awaiting flow from running
            // inline inside the pub/sub handler that calls TrySetResult.
            var completion = new TaskCompletionSource<HwVaultFirmwareUpdateCompletedMessage>(TaskCreationOptions.RunContinuationsAsynchronously);

            // Completed only by the dialog's ConfirmRequested event.
            var confirmed = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Holds the Restored flag of the first matching reconnected message, or false once the
            // service connection drops.
            var reconnected = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

            // Completed on the first locked session state and never reset, so after a lock every
            // later USB wait ends at once.
            var locked = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            // Reassigned inside WaitForUsbAccessAsync; OnRetryRequested reads the captured
            // variable, so a click always completes the current instance.
            var retry = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

            void OnConfirmRequested(object? sender, EventArgs e) => confirmed.TrySetResult(true);
            void OnRetryRequested(object? sender, EventArgs e) => retry.TrySetResult();

            Task MetaPubSub_OnSessionStateChanged(SessionStateChangedMessage msg)
            {
                if (msg.IsLocked)
                {
                    locked.TrySetResult();
                }
                return Task.CompletedTask;
            }

            Task MetaPubSub_OnStarted(HwVaultFirmwareUpdateStartedMessage msg)
            {
                if (Matches(msg.HwVaultId, vaultId))
                {
                    OnUiThread(dispatcher, () => dialog.ViewModel.SetTransport(msg.Transport));
                }
                return Task.CompletedTask;
            }

            Task MetaPubSub_OnProgress(HwVaultFirmwareUpdateProgressMessage msg)
            {
                if (Matches(msg.HwVaultId, vaultId))
                {
                    OnUiThread(dispatcher, () => dialog.ViewModel.ReportProgress(msg.Percent));
                }
                return Task.CompletedTask;
            }

            Task MetaPubSub_OnInstalling(HwVaultFirmwareUpdateInstallingMessage msg)
            {
                if (Matches(msg.HwVaultId, vaultId))
                {
                    OnUiThread(dispatcher, () => dialog.ViewModel.SetInstalling());
                }
                return Task.CompletedTask;
            }

            Task MetaPubSub_OnReconnected(HwVaultFirmwareUpdateReconnectedMessage msg)
            {
                if (Matches(msg.HwVaultId, vaultId))
                {
                    reconnected.TrySetResult(msg.Restored);
                }
                return Task.CompletedTask;
            }

            Task MetaPubSub_OnThrowable(HwVaultFirmwareUpdateCompletedMessage msg)
            {
                if (Matches(msg.HwVaultId, vaultId))
                {
                    completion.TrySetResult(msg);
                }
                return Task.CompletedTask;
            }

            // The backstop when the connection to the service is lost.
            Task MetaPubSub_OnConnectionServiceChanged(ConnectionServiceChangedMessage msg)
            {
                if (!msg.IsConnected)
                {
                    // Synthesized result with no version details, so a flow awaiting completion
                    // ends as Failed instead of waiting indefinitely.
                    completion.TrySetResult(new HwVaultFirmwareUpdateCompletedMessage(vaultId, HwVaultFirmwareUpdateOutcome.Failed, null, null));
                    // Also ends a pending reconnect wait at once, as not restored.
                    reconnected.TrySetResult(false);
                }
                return Task.CompletedTask;
            }

            // Waits until the update can run (true) or the wait is left (false): the dialog closed,
            // the session locked, the request cancelled or the vault reported as not present.
            async Task<bool> WaitForUsbAccessAsync(Task shown, HwVaultFirmwareUpdateBlocker shownBlocker)
            {
                while (true)
                {
                    // Whichever finishes first wins: dialog closed, session locked, retry clicked,
                    // or the one-second poll tick. A cancelled token makes the delay finish early,
                    // and that is checked right below.
                    var woken = await Task.WhenAny(shown, locked.Task, retry.Task, Task.Delay(UsbPollInterval, cancellationToken));
                    if (woken == shown || woken == locked.Task || cancellationToken.IsCancellationRequested)
                    {
                        return false;
                    }
                    if (woken == retry.Task)
                    {
                        // A completed retry task would win every later WhenAny, so a fresh one is
                        // installed before the next round.
                        retry = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                    }

                    var result = await TryGetPlanAsync(client, vaultId, cancellationToken);
                    // A vault reported as not present ends the wait, while other failures keep the
                    // loop polling.
                    if (result is { IsSuccess: false, Failure.Code: HwVaultIpcErrorCode.HwVaultOffline })
                    {
                        return false;
                    }
                    // Covers a query that threw (null) or any other failure; the next tick asks
                    // again.
                    if (result is not { IsSuccess: true, Value: { } plan })
                    {
                        continue;
                    }

                    if (plan.CanStart)
                    {
                        OnUiThread(dispatcher, () => dialog.ViewModel.PrepareConfirmation(plan.Transport, device.AvailableFirmwareVersion));
                        return true;
                    }
                    // Redraws the wait page only when the reason changes, e.g. from one blocker to
                    // another, not on every tick with the same blocker.
                    if (plan.Blocker != shownBlocker)
                    {
                        shownBlocker = plan.Blocker;
                        OnUiThread(dispatcher, () => dialog.ViewModel.ShowUsbWait(plan.Blocker));
                    }
                }
            }

            // Each wrapped handler is kept in a variable because the same instance must be passed
            // to Unsubscribe in the finally block.
            var onStarted = MetaPubSubUtils.GetSafeHandler<HwVaultFirmwareUpdateStartedMessage>(MetaPubSub_OnStarted, _logger);
            meta.Subscribe(onStarted);
            var onProgress = MetaPubSubUtils.GetSafeHandler<HwVaultFirmwareUpdateProgressMessage>(MetaPubSub_OnProgress, _logger);
            meta.Subscribe(onProgress);
            var onInstalling = MetaPubSubUtils.GetSafeHandler<HwVaultFirmwareUpdateInstallingMessage>(MetaPubSub_OnInstalling, _logger);
            meta.Subscribe(onInstalling);
            var onReconnected = MetaPubSubUtils.GetSafeHandler<HwVaultFirmwareUpdateReconnectedMessage>(MetaPubSub_OnReconnected, _logger);
            meta.Subscribe(onReconnected);
            var onThrowable = MetaPubSubUtils.GetSafeHandler<HwVaultFirmwareUpdateCompletedMessage>(MetaPubSub_OnThrowable, _logger);
            meta.Subscribe(onThrowable);
            var onConnectionServiceChanged = MetaPubSubUtils.GetSafeHandler<ConnectionServiceChangedMessage>(MetaPubSub_OnConnectionServiceChanged, _logger);
            meta.Subscribe(onConnectionServiceChanged);
            var onSessionStateChanged = MetaPubSubUtils.GetSafeHandler<SessionStateChangedMessage>(MetaPubSub_OnSessionStateChanged, _logger);
            meta.Subscribe(onSessionStateChanged);

            // Handlers are attached before the dialog opens, so no click can be missed.
            dialog.ConfirmRequested += OnConfirmRequested;
            dialog.RetryRequested += OnRetryRequested;

            try
            {
                // Server-side subscriptions cover only the five update message types; session and
                // connection messages are subscribed locally only.
                await _pubSubPipeClient.TrySubscribeOnServer<HwVaultFirmwareUpdateStartedMessage>();
                await _pubSubPipeClient.TrySubscribeOnServer<HwVaultFirmwareUpdateProgressMessage>();
                await _pubSubPipeClient.TrySubscribeOnServer<HwVaultFirmwareUpdateInstallingMessage>();
                await _pubSubPipeClient.TrySubscribeOnServer<HwVaultFirmwareUpdateReconnectedMessage>();
                await _pubSubPipeClient.TrySubscribeOnServer<HwVaultFirmwareUpdateCompletedMessage>();

                // Asked before the dialog opens so the dialog opens straight at the right page.
                var initialPlan = await PlanAsync(client, vaultId, cancellationToken);
                if (initialPlan.CanStart)
                {
                    // The dialog is not shown yet, so the view model is set directly on this
                    // thread rather than through OnUiThread.
                    dialog.ViewModel.PrepareConfirmation(initialPlan.Transport, device.AvailableFirmwareVersion);
                }
                else
                {
                    dialog.ViewModel.ShowUsbWait(initialPlan.Blocker);
                }

                // This task completes when the dialog closes by any route, and it is used
                // throughout as the signal that the user left.
                var shown = dialog.ShowAsync().AsTask();
                // Short-circuits: when the first plan can already start, no USB wait runs. A true
                // result leaves the confirmation page ready.
                if (!initialPlan.CanStart && !await WaitForUsbAccessAsync(shown, initialPlan.Blocker))
                {
                    // The wait can end with the dialog still open, on lock, cancel or offline; it
                    // is hidden, then awaited so it has closed before returning.
                    if (!shown.IsCompleted) dialog.ForceHide();
                    await shown;
                    _logger.LogInformation("HwVault firmware update for {HwVault} ended while waiting for the key on USB.", device.ToVaultId());
                    return HwVaultFirmwareUpdateOutcome.Cancelled;
                }

                // Closing the dialog before confirming counts as a decline.
                if (await Task.WhenAny(confirmed.Task, shown) != confirmed.Task)
                {
                    _logger.LogInformation("HwVault firmware update declined by the user for {HwVault}.", device.ToVaultId());
                    return HwVaultFirmwareUpdateOutcome.Cancelled;
                }
                var startFailure = await StartAsync(client, vaultId, firmwareId, device.AvailableFirmwareVersion, cancellationToken);
                if (startFailure is not null)
                {
                    // The failure stays on screen until the user closes the dialog.
                    dialog.ViewModel.SetResult(startFailure.Value, null);
                    await shown;
                    return startFailure.Value;
                }

                // No timeout is applied here; besides a matching completed message, only a dropped
                // service connection resolves this.
                var result = await completion.Task;
                _logger.LogInformation("HwVault firmware update finished for {HwVault} with outcome {Outcome}.", device.ToVaultId(), result.Outcome);

                if (result.Outcome != HwVaultFirmwareUpdateOutcome.Success)
                {
                    dialog.ViewModel.SetResult(result.Outcome, result.RunningVersion);
                    await shown;
                    return result.Outcome;
                }

                // Reached only on Success; from here the outcome returned is Success whether or
                // not the reconnect is seen.
                dialog.ViewModel.SetWaitingForReconnect(result.RunningVersion);

                // On a restored reconnect within the timeout the dialog closes by itself;
                // otherwise it shows the timed-out page and stays until the user closes it.
                if (await WaitForReconnectAsync(reconnected.Task))
                {
                    dialog.ForceHide();
                    await shown;
                    return result.Outcome;
                }

                _logger.LogWarning("HwVault firmware update: {HwVault} had not reconnected after {Timeout}; pointing the user at a manual connect.", device.ToVaultId(), ReconnectTimeout);
                dialog.ViewModel.SetReconnectTimedOut();
                await shown;
                return result.Outcome;
            }
            finally
            {
                // Runs on every exit, including exceptions and early returns, so no handler
                // outlives this call.
                dialog.ConfirmRequested -= OnConfirmRequested;
                dialog.RetryRequested -= OnRetryRequested;

                meta.Unsubscribe<SessionStateChangedMessage>(onSessionStateChanged);
                meta.Unsubscribe<HwVaultFirmwareUpdateStartedMessage>(onStarted);
                meta.Unsubscribe<HwVaultFirmwareUpdateProgressMessage>(onProgress);
                meta.Unsubscribe<HwVaultFirmwareUpdateInstallingMessage>(onInstalling);
                meta.Unsubscribe<HwVaultFirmwareUpdateReconnectedMessage>(onReconnected);
                meta.Unsubscribe<HwVaultFirmwareUpdateCompletedMessage>(onThrowable);
                meta.Unsubscribe<ConnectionServiceChangedMessage>(onConnectionServiceChanged);
            }
        }

        // True only when the vault reported a restored connection within ReconnectTimeout.
        private static async Task<bool> WaitForReconnectAsync(Task<bool> reconnected)
        {
            // Example: a reconnected message with Restored false at 5 s gives arrived true and
            // returns false; no message within 30 s lets the delay win and returns false. The
            // delay is not cancelled afterwards.
            var arrived = await Task.WhenAny(reconnected, Task.Delay(ReconnectTimeout)) == reconnected;
            // Awaiting an already completed task only unwraps its value; it does not wait.
            return arrived && await reconnected;
        }

        // The service's plan for the vault, or a cautious default when it cannot be had.
        private async Task<HwVaultFirmwareUpdatePlan> PlanAsync(
            IHwVaultSessionClient client, string vaultId, CancellationToken cancellationToken)
        {
            var result = await TryGetPlanAsync(client, vaultId, cancellationToken);
            if (result is { IsSuccess: true, Value: { } plan })
            {
                return plan;
            }

            // The code is null when the query threw, since TryGetPlanAsync then returns null.
            _logger.LogInformation("HwVault firmware update plan unknown for {VaultId} ({Code}); prompting with the cautious default.", vaultId, result?.Failure?.Code);
            // Cautious default: a dongle vault is assumed to need USB data access, so the user
            // sees the wait page instead of a confirmation that may not work; any other vault is
            // offered the wireless transport.
            if (RangingDongleVaultId.IsDongleVault(vaultId))
            {
                return HwVaultFirmwareUpdatePlan.Blocked(HwVaultFirmwareUpdateBlocker.NoUsbKey);
            }
            return HwVaultFirmwareUpdatePlan.Over(HwVaultFirmwareUpdateTransport.Ble);
        }

        /// <summary>
        /// Returns the service result as is, failures included, or null when the query threw;
        /// cancellation is not caught and propagates to the caller.
        /// </summary>
        private async Task<HwVaultIpcRpcResult<HwVaultFirmwareUpdatePlan>?> TryGetPlanAsync(
            IHwVaultSessionClient client, string vaultId, CancellationToken cancellationToken)
        {
            try
            {
                return await client.GetFirmwareUpdatePlanAsync(cancellationToken);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogWarning(ex, "HwVault firmware update plan query threw for {VaultId}.", vaultId);
                return null;
            }
        }

        // The service's verdict on the start, or null once the update is running.
        private async Task<HwVaultFirmwareUpdateOutcome?> StartAsync(
            IHwVaultSessionClient client, string vaultId, string firmwareId, string expectedVersion, CancellationToken cancellationToken)
        {
            try
            {
                // A successful start means only that the update is running; its end arrives later
                // as a completed message.
                var result = await client.StartFirmwareUpdateAsync(firmwareId, expectedVersion, cancellationToken);
                if (result.IsSuccess)
                {
                    return null;
                }

                _logger.LogWarning("HwVault firmware update was not started for {VaultId}: {Code}", vaultId, result.Failure?.Code);
                // Only a "vault not present" failure maps to Offline; any other failure code,
                // or none, is Failed.
                return result.Failure?.Code is HwVaultIpcErrorCode.HwVaultOffline
                    ? HwVaultFirmwareUpdateOutcome.Offline
                    : HwVaultFirmwareUpdateOutcome.Failed;
            }
            catch (Exception ex)
            {
                // Any exception, cancellation included, is reported as Failed rather than
                // rethrown.
                _logger.LogError(ex, "HwVault firmware update start request threw for {VaultId}.", vaultId);
                return HwVaultFirmwareUpdateOutcome.Failed;
            }
        }

        /// <summary>
        /// Ordinal and case-insensitive, so "ab12" matches "AB12".
        /// </summary>
        private static bool Matches(string a, string b)
            => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Runs the action inline when there is no dispatcher or the caller is already on its
        /// thread; otherwise it is queued and this method returns before the action runs.
        /// </summary>
        private static void OnUiThread(DispatcherQueue? dispatcher, Action action)
        {
            if (dispatcher is not null && !dispatcher.HasThreadAccess)
            {
                dispatcher.TryEnqueue(() => action());
                return;
            }
            action();
        }
    }
}
