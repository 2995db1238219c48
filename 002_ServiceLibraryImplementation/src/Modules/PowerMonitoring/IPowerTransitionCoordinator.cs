namespace ServiceLibrary.Implementation.Modules.PowerMonitoring
{
    // Merges the power event sources and publishes a single suspend/resume pair per real transition
    public interface IPowerTransitionCoordinator
    {
        /// <summary>
        /// Suspend and resume reports may arrive from different threads; the implementation
        /// serialises them under one lock.
        /// </summary>
        void ReportSystemEventsSuspend();

        void ReportSystemEventsResume();

        void ReportModernStandbyEntered(string reason);

        // Held pending: re-entering Modern Standby cancels it (506 after 507 is a standby
        // phase change); otherwise resumed after the transition window
        void ReportModernStandbyExited(string reason);
    }
}
