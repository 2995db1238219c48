/*
 * Pub/sub message carrying a WorkstationActionCause to be recorded; the constructor rejects a null
 * cause with ArgumentNullException.
 */
using System;

namespace ServiceLibrary.Implementation.Modules.Audit.Messages
{
    internal sealed class RecordWorkstationActionCauseMessage
    {
        public WorkstationActionCause Cause { get; }

        public RecordWorkstationActionCauseMessage(WorkstationActionCause cause)
        {
            Cause = cause ?? throw new ArgumentNullException(nameof(cause));
        }
    }
}
