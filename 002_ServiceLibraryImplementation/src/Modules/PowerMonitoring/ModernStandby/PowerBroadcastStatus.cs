namespace ServiceLibrary.Implementation.Modules.PowerMonitoring.ModernStandby
{
    /// <summary>
    /// The numbers are explicit and gapped (0, 2, 4, 6, 7, 9, 10, 11, 18), so casting a received
    /// code lands on the matching member. An unlisted code still casts, to an unnamed value, so
    /// check it before switching.
    /// </summary>
    public enum PowerBroadcastStatus
    {
        /// <summary>
        /// Request for permission to suspend.
        /// </summary>
        QuerySuspend = 0,
        /// <summary>
        /// The operation was canceled and the system was not suspended.
        /// </summary>
        QuerySuspendFailed = 2,
        /// <summary>
        /// Suspending operation.
        /// </summary>
        Suspend = 4,
        /// <summary>
        /// Resuming from critical suspension.
        /// </summary>
        ResumeCritical = 6,
        /// <summary>
        /// Resuming from suspension.
        /// </summary>
        ResumeSuspend = 7,
        /// <summary>
        /// The battery power is low.
        /// </summary>
        BatteryLow = 9,
        /// <summary>
        /// Power status has changed.
        /// </summary>
        PowerStatusChange = 10,
        /// <summary>
        /// OEM-defined event occurred.
        /// </summary>
        OemEvent = 11,
        /// <summary>
        /// Resuming automatically after suspension.
        /// </summary>
        ResumeAutomatic = 18,
    }
}
