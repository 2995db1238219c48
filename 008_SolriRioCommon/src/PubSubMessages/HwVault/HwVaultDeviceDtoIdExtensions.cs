using System;
using System.Collections.Generic;
using System.Linq;

namespace SolriRio.Common.PubSubMessages.HwVault
{
    /// <summary>
    /// Computes the canonical "id" of a HW Vault:
    /// <list type="number">
    /// <item><description>use <c>Id</c> if present;</description></item>
    /// <item><description>otherwise fall back to <c>DeviceName</c>;</description></item>
    /// <item><description>otherwise use a colon followed by the last 12 characters of the
    /// Windows device id.</description></item>
    /// </list>
    /// </summary>
    public static class HwVaultDeviceDtoIdExtensions
    {
        /// <summary>
        /// Length of the device-id tail kept in the fallback id; for example a 20-character id
        /// keeps only its last 12 characters.
        /// </summary>
        private const int IdTailLength = 12;

        /// <summary>
        /// Computes the canonical vault id for this device.
        /// </summary>
        /// <exception cref="ArgumentNullException"><paramref name="device"/> is null.</exception>
        public static string ToVaultId(this HwVaultDeviceDto device)
        {
            ArgumentNullException.ThrowIfNull(device);

            // A whitespace-only Id counts as absent and falls through to DeviceName, which gets
            // the same treatment.
            if (!string.IsNullOrWhiteSpace(device.Id))
                return device.Id;

            if (!string.IsNullOrWhiteSpace(device.DeviceName))
                return device.DeviceName;

            // Last resort when neither Id nor DeviceName has content; this result always starts
            // with a colon.
            return IdFromTail(device.DeviceId);
        }

        /// <summary>
        /// Finds the HW Vault with the given Windows device id in <paramref name="devices"/>
        /// and computes its canonical vault id via <see cref="ToVaultId(HwVaultDeviceDto)"/>.
        /// Matching is case-insensitive on <see cref="HwVaultDeviceDto.DeviceId"/>.
        /// </summary>
        /// <exception cref="ArgumentNullException"><paramref name="devices"/> is null.</exception>
        public static string ToVaultId(this IEnumerable<HwVaultDeviceDto> devices, string windowsDeviceId)
        {
            ArgumentNullException.ThrowIfNull(devices);

            // The first match wins if several devices share the id. A null windowsDeviceId matches
            // only a device whose DeviceId is null.
            var device = devices.FirstOrDefault(d =>
                string.Equals(d.DeviceId, windowsDeviceId, StringComparison.OrdinalIgnoreCase));

            // No matching HW Vault: build the id from the Windows device id alone.
            return device != null
                ? device.ToVaultId()
                : IdFromTail(windowsDeviceId);
        }

        /// <summary>A colon followed by the last <see cref="IdTailLength"/> characters of the
        /// Windows device id.</summary>
        private static string IdFromTail(string? windowsDeviceId)
        {
            // Null or empty gives just ":". An id of 12 characters or fewer is kept whole, so
            // "ABC" becomes ":ABC"; longer ids keep their last 12 characters.
            return string.IsNullOrEmpty(windowsDeviceId)
                ? ":"
                : ":" + (windowsDeviceId.Length <= IdTailLength ? windowsDeviceId : windowsDeviceId[^IdTailLength..]);
        }
    }
}
