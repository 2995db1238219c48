/*
 * Shows one error toast for each connected vault when it enters the PIN-change-required state.
 * Every catalog change event runs Evaluate. Under a lock, Evaluate compares the vaults that are
 * currently connected and in that state with the IDs remembered from the last run. It records
 * vaults that newly entered the state and forgets vaults that left it. Outside the lock it sends
 * toasts for the new ones, unless an authentication is in progress.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using SolriRio.Common.Enums;
using SolriRio.Common.PubSubMessages.HwVault;
using SolriRio.Contracts.Services;
using SolriRio.Core.Modules.HwVault;
using SolriRio.Helpers;
using Microsoft.Extensions.Logging;

namespace SolriRio.Modules.HwVaultAuthentication
{
    // Tells the user when a connected vault requires a PIN change. The catalog
    // is observed through its collection change handler and re-evaluated.
    internal sealed class HwVaultPinChangeRequiredNotifier : IHwVaultPinChangeRequiredNotifier
    {
        private readonly IServiceHwVaultsManager _vaults;
        private readonly IHwVaultAuthenticationProgress _authenticationProgress;
        private readonly INotificationsService _notifications;
        private readonly ILogger<HwVaultPinChangeRequiredNotifier> _logger;

        private readonly object _sync = new();
        /// <summary>
        /// IDs of vaults seen in the state at the previous evaluation, compared ignoring case. The
        /// set is read and changed only under _sync.
        /// </summary>
        private readonly HashSet<string> _vaultsInState = new(StringComparer.OrdinalIgnoreCase);

        public HwVaultPinChangeRequiredNotifier(
            IServiceHwVaultsManager vaults,
            IHwVaultAuthenticationProgress authenticationProgress,
            INotificationsService notifications,
            ILogger<HwVaultPinChangeRequiredNotifier> logger)
        {
            _vaults = vaults ?? throw new ArgumentNullException(nameof(vaults));
            _authenticationProgress = authenticationProgress ?? throw new ArgumentNullException(nameof(authenticationProgress));
            _notifications = notifications ?? throw new ArgumentNullException(nameof(notifications));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));

            // Any kind of change to the collection, whether add, remove or reset, leads to a full
            // re-evaluation rather than handling only the changed items.
            _vaults.DevicesCollectionChanged += OnVaultsChanged;
        }

        private void OnVaultsChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            Evaluate();
        }

        internal void Evaluate()
        {
            var notify = new List<HwVaultDeviceDto>();

            // The lock makes each comparison and update of the set atomic, so concurrent events
            // cannot queue the same vault for a toast twice.
            lock (_sync)
            {
                var current = _vaults.Devices.Where(d =>
                    d.IsConnected && d.AuthState == HwVaultAuthStateDto.PinChangeRequired).ToList();

                foreach (var device in current)
                {
                    // Add returns false for an ID that is already remembered. For example, vault A
                    // in the state last time and again now gets no second toast.
                    if (_vaultsInState.Add(device.DeviceId))
                        notify.Add(device);
                }

                // A vault that left the state notifies again when it re-enters it.
                _vaultsInState.RemoveWhere(id => !current.Any(d =>
                    string.Equals(d.DeviceId, id, StringComparison.OrdinalIgnoreCase)));
            }

            // The set has already been updated at this point. Vaults suppressed while
            // authentication runs are therefore not toasted later, unless they leave the state and
            // enter it again.
            if (notify.Count == 0 || _authenticationProgress.IsInProgress)
                return;

            foreach (var device in notify)
            {
                _logger.LogInformation("HwVault {HwVault} requires a PIN change; telling the user.", device.ToVaultId());

                _notifications.Notify(
                    "HwVault_Notification_PinChangeRequired".Localize(),
                    HwVaultToastTitle.From(device.DeviceName),
                    NotificationsTypes.Error);
            }
        }
    }
}
