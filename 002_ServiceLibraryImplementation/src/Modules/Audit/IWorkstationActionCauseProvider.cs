namespace ServiceLibrary.Implementation.Modules.Audit
{
    // Carries the cause of the lock agent's next PC action from the producer (auth gravity well, BLE lock monitor)
    // to the audit observer that records the workstation event.
    public interface IWorkstationActionCauseProvider
    {
        // Records the cause for the next PC action, replacing any cause that was recorded but not consumed.
        void Record(WorkstationActionCause cause);

        // Returns and clears the recorded cause, or null when none is pending.
        WorkstationActionCause Consume();
    }
}
