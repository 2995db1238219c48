using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Windows.Devices.Bluetooth;
using Windows.Devices.Radios;

namespace Valvavan.BLE.Windows
{
    /// <summary>
    /// Both checks report problems only through the optional logger and a false result, so callers
    /// never see an exception from them and cannot tell a missing adapter from an error.
    /// </summary>
    public static class BleUtils
    {
        /// <summary>
        /// Checks if Bluetooth LE GATT Server is available on this system
        /// </summary>
        /// <returns>True if Bluetooth LE is available and supports GATT Server, false otherwise</returns>
        public static async Task<bool> IsBluetoothAvailableAsync(ILogger logger = null)
        {
            // Any failure in the WinRT calls, including a missing capability or service, is logged
            // and turned into false rather than rethrown.
            try
            {
                var adapter = await BluetoothAdapter.GetDefaultAsync();
                // GetDefaultAsync yields null on machines with no Bluetooth adapter, which counts
                // as unavailable.
                if (adapter == null)
                {
                    logger?.LogWarning("Bluetooth adapter not found");
                    return false;
                }

                // The workstation must advertise and host the GATT service itself, so an adapter
                // that can only act as a central is rejected.
                if (!adapter.IsPeripheralRoleSupported)
                {
                    logger?.LogWarning("Bluetooth LE Peripheral role not supported");
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                logger?.LogWarning(ex, "Error checking Bluetooth availability");
                return false;
            }
        }

        /// <summary>
        /// Asynchronously checks whether Bluetooth is powered on.
        /// </summary>
        /// <param name="logger">Optional logger for diagnostics. If null, no logging performed.</param>
        /// <returns>True if Bluetooth adapter and radio are available and Bluetooth is on; otherwise false.</returns>
        public static async Task<bool> IsBluetoothOnAsync(ILogger logger = null)
        {
            try
            {
                var adapter = await BluetoothAdapter.GetDefaultAsync();
                if (adapter == null)
                {
                    logger?.LogWarning("Bluetooth adapter not found");
                    return false;
                }

                // An adapter can exist without an accessible radio, so the radio is checked
                // separately before its state is read.
                var radio = await adapter.GetRadioAsync();
                if (radio == null)
                {
                    logger?.LogWarning("Bluetooth radio not found");
                    return false;
                }

                // Any state other than On, such as Off or Disabled, counts as off.
                if (radio.State != RadioState.On)
                {
                    logger?.LogWarning("Bluetooth radio is not turned on. State: {State}", radio.State);
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                logger?.LogWarning(ex, "Error checking Bluetooth power state");
                return false;
            }
        }
    }
}
