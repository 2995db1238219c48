/*
 * Builds a toast title for a device id from the connected session's name, falling back to the
 * paired vault with that id (compared ignoring case).
 */
using ZALNELIO.SDK.Client.Management;
using SolriRio.Common.PubSubMessages.HwVault;

namespace ServiceLibrary.Implementation.Modules.HwVault.Services;

internal static class HwVaultManagerToastTitleExtensions
{
    public static string GetToastTitle(this IHwVaultManager hwVaultManager, string windowsDeviceId)
    {
        ArgumentNullException.ThrowIfNull(hwVaultManager);

        if (string.IsNullOrEmpty(windowsDeviceId))
        {
            // An empty id gets the fallback title without any lookup.
            return HwVaultToastTitle.Fallback;
        }

        var device = hwVaultManager.TryGetConnectedDevice(windowsDeviceId);
        var deviceName = device?.DeviceName;
        // A connected session whose name is blank also falls through to the paired list.
        if (string.IsNullOrWhiteSpace(deviceName))
        {
            deviceName = hwVaultManager.PairedVaults
                .FirstOrDefault(v => string.Equals(v.WindowsDeviceId, windowsDeviceId, StringComparison.OrdinalIgnoreCase))?
                .DeviceName;
        }

        return HwVaultToastTitle.From(deviceName);
    }
}
