using Microsoft.Extensions.Logging;
using System;
using System.Runtime.InteropServices;

namespace ServiceLibrary.Implementation.Modules.PowerMonitoring
{
    public sealed class PowerCapabilitiesReader : IPowerCapabilitiesReader
    {
        // SYSTEM_POWER_CAPABILITIES_LEVEL from powrprof.h
        private const int SYSTEM_POWER_CAPABILITIES_LEVEL = 4;

        // SYSTEM_POWER_CAPABILITIES is 76 bytes
        private const int SYSTEM_POWER_CAPABILITIES_SIZE = 76;

        // Byte 20 of SYSTEM_POWER_CAPABILITIES is the BOOLEAN AoAc field: true when the firmware
        // advertises Modern Standby (S0 low power idle / S0ix)
        private const int AOAC_OFFSET = 20;

        private const uint STATUS_SUCCESS = 0;

        private readonly ILogger<PowerCapabilitiesReader> _logger;

        public PowerCapabilitiesReader(ILogger<PowerCapabilitiesReader> logger)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        public bool? IsModernStandbySupported()
        {
            try
            {
                // Buffer size must match the native structure, or the call fails with a
                // non-success status and null is returned.
                var buffer = new byte[SYSTEM_POWER_CAPABILITIES_SIZE];
                uint status = CallNtPowerInformation(SYSTEM_POWER_CAPABILITIES_LEVEL, IntPtr.Zero, 0,
                    buffer, (uint)buffer.Length);

                if (status != STATUS_SUCCESS)
                {
                    _logger.LogWarning("CallNtPowerInformation(SystemPowerCapabilities) failed with status 0x{Status:X8}", status);
                    return null;
                }

                // Any nonzero byte counts as true, matching the native BOOLEAN convention.
                return buffer[AOAC_OFFSET] != 0;
            }
            catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException)
            {
                _logger.LogWarning(ex, "CallNtPowerInformation is not available");
                return null;
            }
        }

        // Passing a null input buffer with a zero length is the documented way to read system-wide
        // capabilities rather than those of the calling thread
        [DllImport("powrprof.dll", SetLastError = false)]
        private static extern uint CallNtPowerInformation(int informationLevel,
            IntPtr inputBuffer,
            uint inputBufferLength,
            [Out] byte[] outputBuffer,
            uint outputBufferLength);
    }
}
