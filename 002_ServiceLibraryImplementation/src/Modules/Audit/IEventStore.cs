/*
 * Contract for durable audit event storage: save an event, read all events, or delete one by event
 * id.
 */
using SolriRio.Common.Audit;

namespace ServiceLibrary.Implementation.Modules.Audit;

public interface IEventStore
{
    void Save(WorkstationEventRequest workstationEvent);
    IReadOnlyCollection<WorkstationEventRequest> ReadAll();
    void Delete(string eventId);
}
