/*
 * Contract for building audit events. Create takes an event type, with the trigger defaulting to
 * user-initiated and the vault name and kind defaulting to null. Complete takes an event and
 * returns a finished one.
 */
using SolriRio.Common.Audit;
using SolriRio.Common.Enums;

namespace ServiceLibrary.Implementation.Modules.Audit;

public interface IEventFactory
{
    WorkstationEventRequest Create(string eventType,
                                   string eventTrigger = WorkstationEventTriggers.UserInitiated,
                                   string vaultName = null,
                                   string vaultKind = null);

    WorkstationEventRequest Complete(WorkstationEventRequest workstationEvent);
}
