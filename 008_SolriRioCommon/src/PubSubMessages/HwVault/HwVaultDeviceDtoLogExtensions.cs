/*
 * Picks a label for a device in log messages: a non-blank serial number first, then a non-blank
 * device name, otherwise the device id.
 */
using System;

namespace SolriRio.Common.PubSubMessages.HwVault
{
    public static class HwVaultDeviceDtoLogExtensions
    {
        public static string ToLogName(this HwVaultDeviceDto device)
        {
            ArgumentNullException.ThrowIfNull(device, nameof(device));

            // Whitespace-only values count as missing here, so a serial of "  " falls through to
            // the name check.
            if (!string.IsNullOrWhiteSpace(device.SerialNumber))
            {
                return device.SerialNumber;
            }

            if (string.IsNullOrWhiteSpace(device.DeviceName))
            {
                return device.DeviceId;
            }

            return device.DeviceName;
        }
    }
}
