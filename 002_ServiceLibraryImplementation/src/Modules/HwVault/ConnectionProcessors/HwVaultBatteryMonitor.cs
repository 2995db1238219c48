/*
 * Turns battery readings from the hardware vault manager into pub/sub messages. Start subscribes
 * to two manager events and Stop removes the same handlers. Readings come either from the device's
 * cached status when a client connects or from a later battery notification. Both paths go through
 * Publish, which logs the reading under the vault id and sends a battery-changed message carrying
 * a DTO.
 */
using System;
using SolriRio.Common.PubSubMessages.HwVault;
using SolriRio.Common.Utils;
using ZALNELIO.SDK.Client.Commands.Model.Device;
using ZALNELIO.SDK.Client.DeviceStatus;
using ZALNELIO.SDK.Client.Management;
using Meta.Lib.Modules.PubSub;
using Microsoft.Extensions.Logging;

namespace ServiceLibrary.Implementation.Modules.HwVault.ConnectionProcessors
{
    internal sealed class HwVaultBatteryMonitor : IHwVaultBatteryMonitor
    {
        private readonly IHwVaultManager _hwVaultManager;
        private readonly IMetaPubSub _metaPubSub;
        private readonly ILogger<HwVaultBatteryMonitor> _logger;

        public HwVaultBatteryMonitor(
            IHwVaultManager hwVaultManager,
            IMetaPubSub metaPubSub,
            ILogger<HwVaultBatteryMonitor> logger)
        {
            // Null dependencies are rejected here, so the event handlers can use these fields
            // without checks.
            _hwVaultManager = hwVaultManager ?? throw new ArgumentNullException(nameof(hwVaultManager));
            _metaPubSub = metaPubSub ?? throw new ArgumentNullException(nameof(metaPubSub));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        public void Start()
        {
            // Each call adds the handlers again, so calling Start twice would publish every
            // reading twice until Stop has run as many times.
            _hwVaultManager.VaultBatteryChanged += OnVaultBatteryChanged;
            _hwVaultManager.ClientConnected += OnClientConnected;
            _logger.LogInformation("Battery monitor started.");
        }

        public void Stop()
        {
            _hwVaultManager.VaultBatteryChanged -= OnVaultBatteryChanged;
            _hwVaultManager.ClientConnected -= OnClientConnected;
            _logger.LogInformation("Battery monitor stopped.");
        }

        private void OnClientConnected(object sender, HwVaultConnectedEventArgs e)
        {
            // The type pattern fails on a null cached status, which sends control into the early
            // return instead of publishing.
            if (e.Device.LastBatteryStatus is not PowerState status)
            {
                // No cached reading yet. OnVaultBatteryChanged publishes once the
                // device pushes one; nothing to do here.
                _logger.LogDebug("{HwVault} connected with no battery reading; waiting for the notify.",
                    _hwVaultManager.GetVaultId(e.WindowsDeviceId));
                return;
            }

            // The source label only appears in the log line; the published message has no field
            // for it.
            Publish(e.WindowsDeviceId, status.Percent, status.Charging, status.ChargeComplete, status.ChargeError,
                source: "cached at connect");
        }

        private void OnVaultBatteryChanged(object sender, HwVaultBatteryEventArgs e)
        {
            Publish(e.DeviceId, e.Status.Percent, e.Status.Charging, e.Status.ChargeComplete, e.Status.ChargeError,
                source: "notify");
        }

        /// <summary>
        /// A null percent is logged as "unknown" but passed to the DTO as null; for example, 42
        /// logs as "42%".
        /// </summary>
        private void Publish(string deviceId, int? percent, bool charging, bool chargeComplete, bool chargeError,
            string source)
        {
            _logger.LogInformation(
                "{HwVault} battery: {Percent} ({Source}), charging={Charging}, complete={Complete}, error={Error}",
                _hwVaultManager.GetVaultId(deviceId), percent is { } p ? $"{p}%" : "unknown",
                source, charging, chargeComplete, chargeError);

            // The message carries the raw device id, while the log line above shows the vault id
            // looked up from it.
            _metaPubSub.SafePublish(new HwVaultBatteryChangedMessage
            {
                DeviceId = deviceId,
                Battery = new HwVaultBatteryDto
                {
                    Percent = percent,
                    Charging = charging,
                    ChargeComplete = chargeComplete,
                    ChargeError = chargeError,
                },
            }, _logger);
        }
    }
}
