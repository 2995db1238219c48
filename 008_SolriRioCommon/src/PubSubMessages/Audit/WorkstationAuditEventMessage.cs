using System;
using SolriRio.Common.Audit;

namespace SolriRio.Common.PubSubMessages.Audit;

/// <summary>
/// Carries a workstation audit event request between client processes.
/// </summary>
public sealed class WorkstationAuditEventMessage
{
    /// <summary>
    /// Initializes a new workstation audit event message.
    /// </summary>
    public WorkstationAuditEventMessage(WorkstationEventRequest workstationEvent)
    {
        // A null event throws here, so Event is never null on a constructed message.
        Event = workstationEvent ?? throw new ArgumentNullException(nameof(workstationEvent));
    }

    public WorkstationEventRequest Event { get; }
}
