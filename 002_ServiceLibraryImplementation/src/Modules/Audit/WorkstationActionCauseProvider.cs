/*
 * Holds at most one pending WorkstationActionCause together with an expiry time. Record replaces
 * the pending cause and sets its deadline to the current time plus the backstop, which is 30
 * seconds by default. Consume hands the cause out only once. Both methods run under _lock, so a
 * record and a consume never interleave.
 */
using System;

namespace ServiceLibrary.Implementation.Modules.Audit
{
    public sealed class WorkstationActionCauseProvider : IWorkstationActionCauseProvider
    {
        private readonly TimeProvider _timeProvider;
        private readonly TimeSpan _backstop;

        private WorkstationActionCause _pending;
        private DateTimeOffset _expiresAt;
        private readonly object _lock = new object();

        public static readonly TimeSpan DefaultBackstop = TimeSpan.FromSeconds(30);

        public WorkstationActionCauseProvider(TimeProvider timeProvider, TimeSpan? backstop = null)
        {
            _timeProvider = timeProvider;
            _backstop = backstop ?? DefaultBackstop;
        }

        public void Record(WorkstationActionCause cause)
        {
            ArgumentNullException.ThrowIfNull(cause);
            lock (_lock)
            {
                _pending = cause;
                _expiresAt = _timeProvider.GetUtcNow() + _backstop;
            }
        }

        // Single-use: the cause is cleared whether or not the producer ever acted on it.
        public WorkstationActionCause Consume()
        {
            lock (_lock)
            {
                var cause = _pending;
                _pending = null;
                // Example: a cause recorded at time T with the default backstop is returned by a
                // Consume at T+20s. A first Consume at T+31s returns null, and because the cause
                // is already cleared, any later call also returns null.
                if (cause == null || _timeProvider.GetUtcNow() > _expiresAt)
                    return null;
                return cause;
            }
        }
    }
}
