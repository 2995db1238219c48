namespace ServiceLibrary.Implementation.Modules.Audit.Messages;

// All client users of the service dismissed their unlock awaiting modules.
internal sealed class WorkstationUnlockFailedMessage
{
    /// <summary>
    /// Carries no data; its arrival alone signals the failure.
    /// </summary>
    public WorkstationUnlockFailedMessage()
    { }
}
