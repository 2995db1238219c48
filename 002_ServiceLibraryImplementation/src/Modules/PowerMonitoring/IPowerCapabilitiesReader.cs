namespace ServiceLibrary.Implementation.Modules.PowerMonitoring
{
    // Whether the device firmware supports Modern Standby (S0ix); null when it cannot be determined
    public interface IPowerCapabilitiesReader
    {
        /// <summary>
        /// Callers must treat null as unknown, distinct from false meaning the firmware reports no
        /// Modern Standby.
        /// </summary>
        bool? IsModernStandbySupported();
    }
}
