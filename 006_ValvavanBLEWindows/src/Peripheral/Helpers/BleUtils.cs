using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Windows.Devices.Bluetooth;
using Windows.Devices.Radios;

namespace Valvavan.BLE.Windows.Peripheral.Helpers
{
    /// <summary>
    /// Static helpers for the peripheral agent's adapter checks; every public check reports failure
    /// as false (or null) and logs, rather than throwing.
    /// </summary>
    public static class BleUtils
    {
        /// <summary>
        /// Total time spent retrying GetRadioAsync before giving up; with the 2 second interval
        /// below that is about 30 attempts.
        /// </summary>
        private static readonly TimeSpan GetRadioServiceStartRetryTimeout = TimeSpan.FromSeconds(60);
        private static readonly TimeSpan GetRadioServiceStartRetryInterval = TimeSpan.FromSeconds(2);

        /// <summary>
        /// HResult returned by the radio services when Windows Runtime Radio Core Manager COM
        /// service doesn't know about any radio (catalog is empty).
        /// </summary>
        private const int HResultElementNotFound = unchecked((int)0x80070490);

        /// <summary>
        /// Checks if Bluetooth adapter is available and supports required features
        /// </summary>
        public static async Task<bool> IsBluetoothAvailableAsync(ILogger? logger = null)
        {
            // Any WinRT failure counts as "not available" so callers can treat this as a plain
            // yes/no probe.
            try
            {
                // Check if default Bluetooth adapter exists
                var adapter = await BluetoothAdapter.GetDefaultAsync();
                if (adapter == null)
                {
                    logger?.LogWarning("Bluetooth adapter not found");
                    return false;
                }

                // Check if Peripheral Mode is supported
                if (!adapter.IsPeripheralRoleSupported)
                {
                    logger?.LogWarning("Bluetooth LE Peripheral role not supported");
                    return false;
                }

                // Only presence and peripheral-role support are checked here; power state is
                // checked separately by IsBluetoothOnAsync.
                return true;
            }
            catch (Exception ex)
            {
                logger?.LogWarning(ex, "Error checking Bluetooth availability");
                return false;
            }
        }

        /// <summary>
        /// Checks if Bluetooth is powered on
        /// </summary>
        public static async Task<bool> IsBluetoothOnAsync(ILogger? logger = null)
        {
            try
            {
                var adapter = await BluetoothAdapter.GetDefaultAsync();
                if (adapter == null)
                {
                    logger?.LogWarning("Bluetooth adapter not found");
                    return false;
                }

                // Delegates to the overload so both paths share the radio-service retry loop.
                return await IsBluetoothOnAsync(adapter, logger);
            }
            catch (Exception ex)
            {
                logger?.LogWarning(ex, "Error checking Bluetooth power state");
                return false;
            }
        }

        /// <summary>
        /// Checks if Bluetooth is powered on
        /// </summary>
        /// <param name="adapter">Use existing instance of the adapter</param>
        public static async Task<bool> IsBluetoothOnAsync(BluetoothAdapter adapter, ILogger? logger = null)
        {
            try
            {
                // May wait up to the retry timeout while the radio service starts, so this check
                // can take about a minute.
                var radio = await GetRadioAsyncWithServiceStartRetryAsync(adapter, logger);

                // Null covers both "adapter has no radio" and "retries timed out"; both are
                // reported as off.
                if (radio == null)
                {
                    logger?.LogWarning("Bluetooth radio not found");
                    return false;
                }

                // Check radio state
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

        /// <summary>
        /// Fetches Bluetooth radio, retrying on unrecoverable HResult returned by underlying services until the
        /// Windows RuntimeBroker Radio Core Manager is ready.
        /// </summary>
        /// <remarks>
        /// Returns null in 2 cases: if the adapter has NO radio, or 
        /// if retries have timed out.
        /// </remarks>
        public static async Task<Radio?> GetRadioAsyncWithServiceStartRetryAsync(
            BluetoothAdapter adapter,
            ILogger? logger = null,
            CancellationToken cancellationToken = default)
        {
            // Wall-clock start of the retry window; the timeout is measured from here, not per
            // attempt.
            var startedAt = DateTime.UtcNow;

            while (true)
            {
                // Cancellation is checked once per loop, so a cancel is seen only between
                // attempts.
                cancellationToken.ThrowIfCancellationRequested();

                Radio? radio;
                try
                {
                    // A null result is returned at once without retrying; only the not-ready
                    // HResult triggers another attempt.
                    radio = await adapter.GetRadioAsync();
                    return radio;
                }
                catch (Exception ex) when (IsBluetoothStackNotReadyError(ex))
                {
                    // The check runs after a failed attempt, so the last attempt can start just
                    // under 60 seconds and the call can last slightly longer.
                    if (DateTime.UtcNow - startedAt >= GetRadioServiceStartRetryTimeout)
                    {
                        logger?.LogInformation(
                            "GetRadioAsync still returning HResult=0x{HResult} after {Timeout}. Bluetooth service is not available, we will stop the retrying.",
                            HResultElementNotFound.ToString("X8"), GetRadioServiceStartRetryTimeout);
                        return null;
                    }

                    logger?.LogInformation(
                        "GetRadioAsync returned HResult=0x{HResult} while Bluetooth service is starting. Retrying in {Delay}…",
                        HResultElementNotFound.ToString("X8"), GetRadioServiceStartRetryInterval);
                    // The delay ignores the cancellation token, so cancelling takes effect only
                    // after the current 2 second wait.
                    await Task.Delay(GetRadioServiceStartRetryInterval);
                    continue;
                }
            }
        }

        /// <summary>
        /// Returns true if the exception carries a hint that the underlying Windows Bluetooth stack
        /// (radio COM services) is not yet ready.
        /// </summary>
        private static bool IsBluetoothStackNotReadyError(Exception ex)
        {
            // Walks the whole InnerException chain because the COMException may be wrapped by the
            // async plumbing.
            for (var e = ex; e != null; e = e.InnerException!)
            {
                if (e is COMException comEx && comEx.HResult == HResultElementNotFound)
                    return true;
            }
            return false;
        }
    }
}
