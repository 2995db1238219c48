/*
 * Reference-counts holds on the dongle link, raising Released when the last outstanding hold is
 * disposed, while IsHeld reports whether any hold remains. Interlocked updates let holds be taken
 * and released from different threads.
 */
using System.Threading;
using Microsoft.Extensions.Logging;

namespace ServiceLibrary.Implementation.Modules.HwVault.Dongle.Vault
{
    internal sealed class DongleLinkGate : IDongleLinkGate
    {
        private readonly ILogger<DongleLinkGate> _logger;
        private int _holds;

        public DongleLinkGate(ILogger<DongleLinkGate> logger)
        {
            _logger = logger;
        }

        public bool IsHeld => Volatile.Read(in _holds) > 0;

        public event EventHandler? Released;

        public IDisposable Hold()
        {
            Interlocked.Increment(ref _holds);

            return new Handle(this);
        }

        private void Release()
        {
            // Only the decrement that reaches zero raises Released. For example, with two holds
            // the first dispose leaves 1 and returns, and the second reaches 0 and fires.
            if (Interlocked.Decrement(ref _holds) != 0)
                return;

            try
            {
                Released?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                // A throwing handler is logged and swallowed, so it cannot escape from the
                // handle's Dispose.
                _logger.LogError(ex, "Dongle link gate handler threw.");
            }
        }

        private sealed class Handle : IDisposable
        {
            private readonly DongleLinkGate _gate;
            private int _disposed;

            public Handle(DongleLinkGate gate)
            {
                _gate = gate;
            }

            public void Dispose()
            {
                // Exchange makes Dispose idempotent, so a handle disposed twice decrements the
                // count once.
                if (Interlocked.Exchange(ref _disposed, 1) == 0)
                    _gate.Release();
            }
        }
    }
}
