/*
 * Gates hardware-vault button gestures on connection state and republishes accepted ones as PubSub
 * messages. Start subscribes to the vault manager's gesture and disconnect events, and Stop
 * removes both subscriptions. NotifyWorkflowSucceeded adds a windows device id to the shared armed
 * set, and a disconnect removes it. Each incoming gesture must pass two checks, arming and TryMap
 * conversion, before a HwVaultButtonGestureMessage carrying its device id, serial number and
 * mapped gesture is published.
 */
using System;
using System.Collections.Concurrent;
using SolriRio.Common.PubSubMessages.HwVault;
using SolriRio.Common.Utils;
using ZALNELIO.SDK.Client.DeviceStatus;
using ZALNELIO.SDK.Client.Management;
using Meta.Lib.Modules.PubSub;
using Microsoft.Extensions.Logging;

namespace ServiceLibrary.Implementation.Modules.HwVault.ConnectionProcessors
{
    /// <summary>
    /// Turns ZALNELIO SDK button-gesture events into PubSub messages. A gesture is reported to
    /// the user interface only for a vault whose windows device has completed its connection
    /// workflow. Gestures for an unarmed vault are dropped.
    /// </summary>
    sealed partial class HwVaultButtonGestureMonitor : IHwVaultButtonGestureMonitor
    {
        readonly IHwVaultManager _hwVaultManager;
        readonly IMetaPubSub _metaPubSub;
        readonly ILogger<HwVaultButtonGestureMonitor> _logger;

        // Windows device ids whose vault completed its connection workflow.
        readonly ConcurrentDictionary<string, bool> _armedVaults =
            new ConcurrentDictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        public HwVaultButtonGestureMonitor(IHwVaultManager hwVaultManager,
                                           IMetaPubSub metaPubSub,
                                           ILogger<HwVaultButtonGestureMonitor> logger)
        {
            // Each dependency is required, so a null argument fails construction instead of
            // failing later inside an event handler.
            _hwVaultManager = hwVaultManager ?? throw new ArgumentNullException(nameof(hwVaultManager));
            _metaPubSub = metaPubSub ?? throw new ArgumentNullException(nameof(metaPubSub));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        public void Start()
        {
            _hwVaultManager.VaultButtonGestureReceived += OnVaultButtonGestureReceived;
            _hwVaultManager.ClientDisconnected += OnClientDisconnected;
            _logger.LogInformation("Button gesture monitor started.");
        }

        public void Stop()
        {
            _hwVaultManager.VaultButtonGestureReceived -= OnVaultButtonGestureReceived;
            _hwVaultManager.ClientDisconnected -= OnClientDisconnected;
            // Because the armed set is cleared, no gesture passes after Stop and then Start until
            // NotifyWorkflowSucceeded is called again for that device.
            _armedVaults.Clear();
            _logger.LogInformation("Button gesture monitor stopped.");
        }

        public void NotifyWorkflowSucceeded(string windowsDeviceId)
        {
            // A null or empty id is ignored, so nothing is armed and nothing is logged.
            if (string.IsNullOrEmpty(windowsDeviceId)) { return; }

            // Assigning through the indexer makes a repeated notification for the same id
            // harmless. The comparer treats ids that differ only in letter case as one entry.
            _armedVaults[windowsDeviceId] = true;
            _logger.LogInformation("{HwVault} button gestures armed; its connection workflow succeeded.",
               _hwVaultManager.GetVaultId(windowsDeviceId));
        }

        void OnClientDisconnected(object sender, HwVaultDisconnectedEventArgs e)
        {
            // Re-arms only after the next connection workflow completes.
            _armedVaults.TryRemove(e.WindowsDeviceId, out _);
        }

        void OnVaultButtonGestureReceived(object sender, HwVaultButtonGestureEventArgs e)
        {
            // The vault id is looked up before the checks so that both drop messages and the
            // success log name the vault.
            var vaultId = _hwVaultManager.GetVaultId(e.DeviceId);

            if (!_armedVaults.ContainsKey(e.DeviceId))
            {
                _logger.LogInformation("{HwVault} button gesture {Gesture} dropped: its connection workflow has not succeeded.",
                    vaultId, e.Gesture);
                return;
            }

            // TryMap converts the SDK gesture to the message's gesture type. A false result drops
            // the gesture with a warning instead of publishing it.
            if (!TryMap(e.Gesture, out HwVaultButtonGesture gesture))
            {
                _logger.LogWarning("{HwVault} reported button gesture {Gesture} which this build cannot carry; dropped.",
                    vaultId, e.Gesture);
                return;
            }

            _logger.LogInformation("{HwVault} button gesture: {Gesture}", vaultId, gesture);
            _metaPubSub.SafePublish(new HwVaultButtonGestureMessage
            {
                DeviceId = e.DeviceId,
                SerialNumber = e.SerialNumber,
                Gesture = gesture,
            }, _logger);
        }
    }
}
