namespace ServiceLibrary.Implementation.Modules.PowerMonitoring
{
    /// <summary>
    /// The values match the PowerBroadcastStatus members of the same meaning (4, 7, 10, 11, 18), so
    /// a cast between the two keeps the meaning; keep them aligned.
    /// </summary>
    public enum PowerEventType
    {
        /// <summary>
        /// Notifies applications that the computer is entering a suspended state.
        /// </summary>
        EnteringSuspend = 4,
        /// <summary>
        /// Notifies applications that the computer, previously suspended, is resuming normal operation.
        /// </summary>
        ResumeFromSuspend = 7,
        /// <summary>
        /// Notifies applications that the system power status has changed.
        /// </summary>
        PowerStatusChange = 10,
        /// <summary>
        /// Notifies applications that an OEM-defined event occurred.
        /// </summary>
        OemEvent = 11,
        /// <summary>
        /// Notifies applications that the system is resuming operation after being suspended.
        /// </summary>
        ResumeAutomatic = 18,
    }
}
