namespace ServiceLibrary.Implementation.Modules.PowerMonitoring
{
    /// <summary>
    /// Tags each power broadcast with its origin so the subscribers can see which broadcast arrived first
    /// </summary>
    public enum PowerEventSource
    {
        /// <summary>
        /// No values are set explicitly, so reordering the members renumbers them.
        /// </summary>
        WmiSystemMonitor,
        NativePowerEvents,
        SystemEvents,
        // Kernel-Power 506/507: entering and leaving Modern Standby.
        ModernStandby
    }
}
