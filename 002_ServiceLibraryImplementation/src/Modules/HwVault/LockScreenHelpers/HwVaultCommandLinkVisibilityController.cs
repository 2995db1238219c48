/*
 * Keeps a command link on the lock-screen credential provider shown or hidden, with its text, to
 * match current conditions. Changes in the orchestrator run state, the paired vault list, the
 * Bluetooth radio and the credential provider proxy all lead to one async method. That method
 * rereads every condition itself instead of using event payloads. A single-permit semaphore makes
 * these evaluations run one at a time, so each one acts on fresh state. The constructor attaches
 * six handlers and Dispose detaches the same six.
 */
using SolriRio.Common.Localize;
using SolriRio.Common.Threading;
using SolriRio.Common.Utils.WorkstationHelper;
using Valvavan.BLE.Windows.Helpers;
using ZALNELIO.SDK.Client.Management;
using Meta.Lib.Modules.PubSub;
using Microsoft.Extensions.Logging;
using ServiceLibrary.Implementation.Modules.CredentialProvider;
using ServiceLibrary.Implementation.Modules.CredentialProvider.Events;
using System;
using System.Threading.Tasks;

namespace ServiceLibrary.Implementation.Modules.HwVault.LockScreenHelpers
{
    internal sealed class HwVaultCommandLinkVisibilityController : IDisposable
    {
        readonly ILogger<HwVaultCommandLinkVisibilityController> _logger;
        readonly CredentialProviderProxy _cpProxy;
        readonly IHwVaultManager _hwVaultManager;
        readonly IBluetoothRadioMonitor _bluetoothRadioMonitor;
        readonly HwVaultConnectionOrchestrator _workflowRunState;
        readonly IWorkstationHelper _workstationHelper;
        /// <summary>
        /// Set only by Dispose and checked before an update starts, so an update already waiting on
        /// or holding the semaphore still finishes.
        /// </summary>
        bool _disposed;

        /// <summary>
        /// One initial and one maximum permit: at most one visibility evaluation runs at a time,
        /// and later callers queue behind it.
        /// </summary>
        readonly SemaphoreQueue _semaphore = new SemaphoreQueue(1, 1);

        public HwVaultCommandLinkVisibilityController(
            CredentialProviderProxy cpProxy,
            IHwVaultManager hwVaultManager,
            IBluetoothRadioMonitor bluetoothRadioMonitor,
            HwVaultConnectionOrchestrator workflowRunState,
            IWorkstationHelper workstationHelper,
            ILogger<HwVaultCommandLinkVisibilityController> logger)
        {
            _cpProxy = cpProxy ?? throw new ArgumentNullException(nameof(cpProxy));
            _hwVaultManager = hwVaultManager ?? throw new ArgumentNullException(nameof(hwVaultManager));
            _bluetoothRadioMonitor = bluetoothRadioMonitor ?? throw new ArgumentNullException(nameof(bluetoothRadioMonitor));
            _workflowRunState = workflowRunState ?? throw new ArgumentNullException(nameof(workflowRunState));
            _workstationHelper = workstationHelper ?? throw new ArgumentNullException(nameof(workstationHelper));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));

            // Started and Finished share a handler because the update reads IsMainWorkflowRunning
            // directly; the string argument is ignored.
            _workflowRunState.Started += OnOrchestratorRunStateChanged;
            _workflowRunState.Finished += OnOrchestratorRunStateChanged;
            _hwVaultManager.PairedVaultsChanged += OnPairedVaultsChanged;
            _bluetoothRadioMonitor.StateChanged += OnBluetoothRadioStateChanged;
            _cpProxy.Connected += CredentialProviderProxyConnected;
            _cpProxy.ProviderActivated += CredentialProviderProxyProviderActivated;
        }

        void OnBluetoothRadioStateChanged(object sender, EventArgs e)
        {
            // The task is discarded, but the update method catches and logs its own exceptions, so
            // nothing goes unobserved.
            _ = UpdateControlLinkVisibilityAsync();
        }

        void OnPairedVaultsChanged(object sender, EventArgs e)
        {
            _ = UpdateControlLinkVisibilityAsync();
        }

        void OnOrchestratorRunStateChanged(object sender, string e)
        {
            _ = UpdateControlLinkVisibilityAsync();
        }

        /// <summary>
        /// Declared async void because it is an event handler; it runs the update twice, awaiting
        /// each one.
        /// </summary>
        async void CredentialProviderProxyConnected(object sender, NamedPipes.ClientConnectedEventArgs e)
        {
            if (_disposed)
                return;

            // By this point the provider might not be connect yet.
            await UpdateControlLinkVisibilityAsync();

            // If the provider is not connected yet, it may have no time to
            // subscribe to the the events so hte link will not be shown. Let's try again.
            await Task.Delay(200);
            // Second pass after the 200 ms delay, run as its own queued evaluation.
            await UpdateControlLinkVisibilityAsync();
        }

        async void CredentialProviderProxyProviderActivated(object sender, ProviderActivatedEventArgs e)
        {
            if (_disposed)
                return;

            // By this point the provider might not be connect yet.
            await UpdateControlLinkVisibilityAsync();
        }

        async Task UpdateControlLinkVisibilityAsync()
        {
            if (_disposed)
                return;

            // Taken before any state is read so that two updates cannot interleave their show and
            // hide calls.
            await _semaphore.WaitAsync();

            try
            {
                // With no connected provider, neither show nor hide is sent; finally still
                // releases the semaphore.
                if (!_cpProxy.IsConnected)
                    return;

                var pairedVaults = _hwVaultManager.PairedVaults;

                // The link shows only if the proxy is connected, the console session is locked, at
                // least one vault is paired, the main workflow is not running and the radio is on.
                // For example, a locked session with two vaults, the radio on and no workflow
                // running shows the generic text.
                if (!_workstationHelper.IsConsoleSessionLocked() || pairedVaults.Count == 0)
                {
                    await _cpProxy.HideCommandLink(string.Empty);
                    return;
                }

                if (_workflowRunState.IsMainWorkflowRunning || !_bluetoothRadioMonitor.IsRadioPoweredOn)
                {
                    await _cpProxy.HideCommandLink(string.Empty);
                    return;
                }

                string linkText = TranslationSource.Instance["HwVault.CredentialProvider.CommandLink.Connect"];

                // Only exactly one vault with a non-blank name gets the specific text with that
                // name inserted; a blank name or several vaults keep the generic text.
                if (pairedVaults.Count == 1)
                {
                    string deviceName = pairedVaults[0].DeviceName;

                    if (!string.IsNullOrWhiteSpace(deviceName))
                        linkText = string.Format(TranslationSource.Instance["HwVault.CredentialProvider.CommandLink.Connect.Specific"], deviceName);
                }

                await _cpProxy.ShowCommandLink(linkText, string.Empty);
                return;
            }
            catch (Exception ex)
            {
                // Errors from reading state or from proxy calls are logged and swallowed, because
                // every caller either discards or awaits the task without a handler.
                _logger.LogError(ex, "ZALNELIO: failed to update command link visibility.");
                return;
            }
            finally
            {
                // Releasing in finally covers the early returns and the error path, so queued
                // updates are not blocked.
                _semaphore.Release();
            }
        }

        public void Dispose()
        {
            // Repeat calls do nothing; the link is left as last set.
            if (_disposed)
                return;

            _disposed = true;
            _workflowRunState.Started -= OnOrchestratorRunStateChanged;
            _workflowRunState.Finished -= OnOrchestratorRunStateChanged;
            _hwVaultManager.PairedVaultsChanged -= OnPairedVaultsChanged;
            _bluetoothRadioMonitor.StateChanged -= OnBluetoothRadioStateChanged;
            _cpProxy.Connected -= CredentialProviderProxyConnected;
            _cpProxy.ProviderActivated -= CredentialProviderProxyProviderActivated;
        }
    }
}
