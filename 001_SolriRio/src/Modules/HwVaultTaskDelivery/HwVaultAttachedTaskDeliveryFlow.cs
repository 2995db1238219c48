/*
 * Requests delivery of a vault's pending service tasks once the primary eligible vault is
 * connected, authenticated and idle. Every vault collection change, and every workstation unlock
 * when a lock state service is given, re-runs Evaluate. Evaluate checks its conditions in turn and
 * records the vault id it requested in _requestedVaultId, so repeated events do not repeat the
 * request. That record is cleared when no primary vault exists or the vault is disconnected or not
 * authenticated, so a reconnect produces a new request. The delivery call is fire-and-forget, and
 * its outcome is only logged.
 */
using System.Collections.Specialized;
using System.Threading;
using SolriRio.Common.PubSubMessages.HwVault;
using SolriRio.Contracts.Services;
using SolriRio.Core.Modules.HwVault;
using SolriRio.Modules.HwVaultAuthentication;
using Microsoft.Extensions.Logging;

namespace SolriRio.Modules.HwVaultTaskDelivery
{
    /// <summary>
    /// Client-side flow that asks the server to hand a HwVault's pending service tasks to this process, once per
    /// persistent connection, after PIN verification and established session confirmation. A vault that reconnects
    /// establishes a new session first, producing a new request.
    /// </summary>
    internal sealed class HwVaultAttachedTaskDeliveryFlow : IHwVaultAttachedTaskDeliveryFlow
    {
        private readonly IHwVaultSessionAccessor _sessions;
        private readonly IServiceHwVaultsManager _vaults;
        private readonly IValvavanServiceChannel _serviceChannel;
        private readonly IHwVaultAuthenticationProgress _authenticationProgress;
        private readonly IWorkstationLockState? _lockState;
        private readonly ILogger<HwVaultAttachedTaskDeliveryFlow> _logger;

        /// <summary>
        /// Id of the vault whose tasks were last requested, guarded by _sync. Null lets the next
        /// eligible vault be requested.
        /// </summary>
        private string? _requestedVaultId;
        private readonly object _sync = new();

        public HwVaultAttachedTaskDeliveryFlow(
            IHwVaultSessionAccessor sessions,
            IServiceHwVaultsManager vaults,
            IValvavanServiceChannel serviceChannel,
            IHwVaultAuthenticationProgress authenticationProgress,
            ILogger<HwVaultAttachedTaskDeliveryFlow> logger,
            IWorkstationLockState? lockState = null)
        {
            _sessions = sessions ?? throw new ArgumentNullException(nameof(sessions));
            _vaults = vaults ?? throw new ArgumentNullException(nameof(vaults));
            _serviceChannel = serviceChannel ?? throw new ArgumentNullException(nameof(serviceChannel));
            _authenticationProgress = authenticationProgress ?? throw new ArgumentNullException(nameof(authenticationProgress));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _lockState = lockState;

            // Evaluate runs on whichever thread raises these events, which is why
            // _requestedVaultId is read and written under a lock.
            _vaults.DevicesCollectionChanged += OnVaultsChanged;
            if (_lockState is not null)
                _lockState.Unlocked += OnWorkstationUnlocked;
        }

        private void OnVaultsChanged(object? sender, NotifyCollectionChangedEventArgs e) => Evaluate();

        private void OnWorkstationUnlocked(object? sender, EventArgs e) => Evaluate();

        internal void Evaluate()
        {
            if (!_sessions.TryGetClientForPrimaryEligibleVault(out IHwVaultSessionClient? client, out var vaultId))
            {
                lock (_sync)
                    _requestedVaultId = null;
                return;
            }

            var vault = _vaults.Devices.FirstOrDefault(d => string.Equals(d.DeviceId, vaultId, StringComparison.OrdinalIgnoreCase));
            if (vault is null
                || !vault.IsConnected
                || vault.AuthState != HwVaultAuthStateDto.Authenticated)
            {
                lock (_sync)
                    _requestedVaultId = null;
                return;
            }

            // Neither a catalog that is not ready nor authentication in progress clears the
            // marker, so a later event simply retries the check.
            if (!_serviceChannel.IsHwVaultCatalogReady)
                return;

            if (_authenticationProgress.IsInProgress)
                return;

            lock (_sync)
            {
                // Cheap early exit that skips the lock-state query when this vault was already
                // requested.
                if (_requestedVaultId == vaultId)
                    return;
            }

            // A locked workstation defers the request, and the Unlocked event re-runs Evaluate.
            if (_lockState?.IsLocked == true)
                return;

            // Checking again under the same lock before claiming means that when two threads both
            // pass the first check, only one sends the request.
            lock (_sync)
            {
                if (_requestedVaultId == vaultId)
                    return;

                _requestedVaultId = vaultId;
            }

            var vaultName = vault.ToVaultId();
            _logger.LogInformation(
                "HwVault attach delivery: {HwVault} is connected with an established session; requesting pending tasks.",
                vaultName);

            // The marker is already set, so a failed or rejected delivery is not retried until the
            // vault drops out of eligibility and the marker is cleared. The continuation only logs
            // the outcome.
            _ = client.DeliverPendingTasksAsync(CancellationToken.None).ContinueWith(t =>
            {
                if (t.IsFaulted)
                {
                    _logger.LogWarning(t.Exception!.InnerException, "HwVault attach delivery failed for {HwVault}.", vaultName);
                }
                else if (!t.Result.IsSuccess)
                {
                    _logger.LogWarning("HwVault attach delivery returned {Code} for {HwVault}.",
                        t.Result.Failure?.Code, vaultName);
                }
            }, TaskScheduler.Default);
        }
    }
}
