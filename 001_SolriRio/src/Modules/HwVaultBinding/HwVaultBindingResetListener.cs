/*
 * Runs a vault wipe when the server says binding requires a reset, then publishes the outcome
 * back. The message handler moves onto the main window's dispatcher and starts RunAsync without
 * awaiting it. RunAsync allows one reset at a time through _pendingVaultId. It looks up the device
 * and session client, runs the wipe flow for the binding reason, and reports a mapped outcome.
 * IsResetPending and ResetPendingChanged let other code see which vault is being reset; the event
 * fires when the flag is set and again when it is cleared.
 */
using System;
using System.Threading.Tasks;
using SolriRio.Common.PubSubMessages.HwVault;
using SolriRio.Common.Utils;
using SolriRio.Core.Modules.HwVault;
using SolriRio.Modules.HwVaultWipe;
using Meta.Lib.Modules.PubSubPipe;
using Microsoft.Extensions.Logging;
using Microsoft.UI.Dispatching;

namespace SolriRio.Modules.HwVaultBinding
{
    internal sealed class HwVaultBindingResetListener : IHwVaultBindingResetListener
    {
        private readonly IPubSubPipeClient _pubSubPipeClient;
        private readonly IHwVaultRegistry _registry;
        private readonly IHwVaultSessionAccessor _sessions;
        private readonly IHwVaultWipeFlow _wipeFlow;
        private readonly ILogger<HwVaultBindingResetListener> _logger;
        /// <summary>
        /// Vault whose wipe is in progress, or null; it doubles as the one-at-a-time guard.
        /// </summary>
        private string? _pendingVaultId;

        public event EventHandler? ResetPendingChanged;

        public HwVaultBindingResetListener(
            IPubSubPipeClient pubSubPipeClient,
            IHwVaultRegistry registry,
            IHwVaultSessionAccessor sessions,
            IHwVaultWipeFlow wipeFlow,
            ILogger<HwVaultBindingResetListener> logger)
        {
            _pubSubPipeClient = pubSubPipeClient ?? throw new ArgumentNullException(nameof(pubSubPipeClient));
            _registry = registry ?? throw new ArgumentNullException(nameof(registry));
            _sessions = sessions ?? throw new ArgumentNullException(nameof(sessions));
            _wipeFlow = wipeFlow ?? throw new ArgumentNullException(nameof(wipeFlow));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));

            _pubSubPipeClient.MetaPubSub.Subscribe<HwVaultBindingResetRequiredMessage>(
                MetaPubSubUtils.GetSafeHandler<HwVaultBindingResetRequiredMessage>(OnResetRequired, _logger));
        }

        private Task OnResetRequired(HwVaultBindingResetRequiredMessage msg)
        {
            DispatcherQueue? dispatcher = App.MainWindow?.DispatcherQueue;
            // With no dispatcher, the request is dropped and no outcome message is sent.
            if (dispatcher is null)
                return Task.CompletedTask;

            if (dispatcher.HasThreadAccess)
                _ = RunAsync(msg);
            else
                dispatcher.TryEnqueue(DispatcherQueuePriority.Normal, () => _ = RunAsync(msg));

            return Task.CompletedTask;
        }

        public bool IsResetPending(string hwVaultId)
        {
            // Exact, case-sensitive match; returns false while no reset is running.
            return _pendingVaultId != null
                && string.Equals(_pendingVaultId, hwVaultId, StringComparison.Ordinal);
        }

        private async Task RunAsync(HwVaultBindingResetRequiredMessage msg)
        {
            // A request arriving during another reset returns without any outcome message.
            if (_pendingVaultId is not null)
            {
                _logger.LogInformation(
                    "Reset request for {VaultId} while a reset flow is already open; ignoring.", msg.HwVaultId);
                return;
            }

            // If either lookup fails, the method returns before the pending flag is set, so no
            // event is raised and nothing is reported.
            if (!_registry.TryGet(msg.HwVaultId, out var device) ||
                !_sessions.TryGetClient(msg.HwVaultId, out var client))
            {
                _logger.LogWarning(
                    "Reset required for {VaultId} but no device or session client is available.", msg.HwVaultId);
                return;
            }

            // Set before the first await, so a request arriving during the wipe is turned away by
            // the check above.
            SetPending(msg.HwVaultId);

            HwVaultWipeFlowResult result;
            try
            {
                // An exception here becomes Failed below, so an outcome is still reported.
                result = await _wipeFlow.WipeAsync(device, client, HwVaultWipeReason.RequiredForBinding);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Binding reset flow threw for {VaultId}.", msg.HwVaultId);
                result = HwVaultWipeFlowResult.Failed;
            }
            finally
            {
                // Runs on success and on exception, so IsResetPending is already false when the
                // outcome is published.
                SetPending(null);
            }

            await ReportAsync(msg.HwVaultId, result);
        }

        private void SetPending(string? vaultId)
        {
            _pendingVaultId = vaultId;
            // Subscribers run synchronously inside SetPending, before RunAsync continues.
            ResetPendingChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Maps the wipe result to the binding outcome; for example, NotConfirmed is reported as
        /// Declined.
        /// </summary>
        private async Task ReportAsync(string vaultId, HwVaultWipeFlowResult result)
        {
            // Any result other than Wiped or NotConfirmed, including future values, maps to Failed.
            var outcome = result switch
            {
                HwVaultWipeFlowResult.Wiped => HwVaultBindingResetOutcome.Wiped,
                HwVaultWipeFlowResult.NotConfirmed => HwVaultBindingResetOutcome.Declined,
                _ => HwVaultBindingResetOutcome.Failed
            };

            _logger.LogInformation(
                "Binding reset for {VaultId} finished as {Result}; reporting {Outcome}.", vaultId, result, outcome);

            // Published even for Failed, so every reset that reaches the wipe step sends exactly
            // one outcome.
            await _pubSubPipeClient.SafePublishOnServer(
                new HwVaultBindingResetOutcomeMessage { HwVaultId = vaultId, Outcome = outcome }, _logger);
        }
    }
}
