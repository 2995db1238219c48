using System;

namespace ServiceLibrary.Implementation.Modules.PowerMonitoring.Messages
{
    /// <summary>The system is going to sleep; published once per suspend, whichever source saw it first.</summary>
    public sealed class SystemSuspendMessage
    {
        public SystemSuspendMessage(DateTimeOffset time, PowerEventSource source)
        {
            Time = time;
            Source = source;
        }

        public DateTimeOffset Time { get; }
        public PowerEventSource Source { get; }
    }

    /// <summary>The system woke up; published once per resume.</summary>
    public sealed class SystemResumeMessage
    {
        public SystemResumeMessage(DateTimeOffset time, PowerEventSource source)
        {
            Time = time;
            Source = source;
        }

        public DateTimeOffset Time { get; }
        public PowerEventSource Source { get; }
    }
}
