/*
 * Raises one low-battery warning per vault device, then stays silent until the battery is no
 * longer low or the device disconnects. The constructor subscribes two handlers, each wrapped by
 * GetSafeHandler with the logger. Battery-change messages go to Evaluate, which checks the
 * threshold and records warned device ids in a shared dictionary to suppress repeats. A non-low
 * reading or a disconnect removes the id, so the next low reading warns again.
 */
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using SolriRio.Common.Enums;
using SolriRio.Common.PubSubMessages.HwVault;
using SolriRio.Common.Utils;
using SolriRio.Contracts.Services;
using SolriRio.Core.Modules.HwVault;
using SolriRio.Helpers;
using Meta.Lib.Modules.PubSubPipe;
using Microsoft.Extensions.Logging;

namespace SolriRio.Modules.HwVaultBattery
{
    internal sealed class HwVaultBatteryWarningFlow : IHwVaultBatteryWarningFlow
    {
        private readonly INotificationsService _notifications;
        private readonly IHwVaultNotificationTitle _notificationTitle;
        private readonly ILogger<HwVaultBatteryWarningFlow> _logger;
        /// <summary>
        /// Device ids already warned about, compared ignoring case; only key presence matters.
        /// TryAdd and TryRemove make the check-and-set atomic if handlers overlap.
        /// </summary>
        private readonly ConcurrentDictionary<string, bool> _warnedOnConnection =
            new(StringComparer.OrdinalIgnoreCase);

        public HwVaultBatteryWarningFlow(
            IPubSubPipeClient pubSubPipeClient,
            INotificationsService notifications,
            IHwVaultNotificationTitle notificationTitle,
            ILogger<HwVaultBatteryWarningFlow> logger)
        {
            ArgumentNullException.ThrowIfNull(pubSubPipeClient);
            _notifications = notifications ?? throw new ArgumentNullException(nameof(notifications));
            _notificationTitle = notificationTitle ?? throw new ArgumentNullException(nameof(notificationTitle));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));

            pubSubPipeClient.MetaPubSub.Subscribe<HwVaultBatteryChangedMessage>(
                MetaPubSubUtils.GetSafeHandler<HwVaultBatteryChangedMessage>(OnBatteryChanged, _logger));
            pubSubPipeClient.MetaPubSub.Subscribe<HwVaultDeviceConnectionStateChangedMessage>(
                MetaPubSubUtils.GetSafeHandler<HwVaultDeviceConnectionStateChangedMessage>(OnConnectionStateChanged,
                    _logger));
        }

        private Task OnBatteryChanged(HwVaultBatteryChangedMessage msg)
        {
            Evaluate(msg.DeviceId, msg.Battery);
            return Task.CompletedTask;
        }

        private Task OnConnectionStateChanged(HwVaultDeviceConnectionStateChangedMessage msg)
        {
            // Only a disconnect clears the flag, so the first low reading after reconnecting warns
            // again.
            if (!msg.Device.IsConnected)
                _warnedOnConnection.TryRemove(msg.Device.DeviceId, out _);

            return Task.CompletedTask;
        }

        internal void Evaluate(string deviceId, HwVaultBatteryDto? battery)
        {
            // A reading with no percent decides nothing, so the flag is neither set nor cleared.
            if (battery?.Percent is not int percent)
                return;

            // A reading that is not low resets the flag, so a sequence low → normal → low produces
            // two warnings.
            if (!HwVaultBatteryThresholds.IsLow(battery))
            {
                _warnedOnConnection.TryRemove(deviceId, out _);
                return;
            }

            // TryAdd fails when the id is already present, which keeps repeated low readings for
            // the same device silent.
            if (!_warnedOnConnection.TryAdd(deviceId, true))
                return;

            _logger.LogInformation("Warning the user: vault battery is {Percent}% and not charging.", percent);
            _notifications.Notify(BuildMessage(percent), _notificationTitle.ForVault(deviceId), NotificationsTypes.Warning);
        }

        private static string BuildMessage(int percent)
        {
            string format = "HwVaultBattery_Notification_LowMessage".Localize();
            // A null or empty localized format yields an empty message instead of a format call.
            // The percent is clamped to 0–100, so a reported 105 shows as 100.
            return string.IsNullOrEmpty(format) ? string.Empty : string.Format(format, Math.Clamp(percent, 0, 100));
        }
    }
}
