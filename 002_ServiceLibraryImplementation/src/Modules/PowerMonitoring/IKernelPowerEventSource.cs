using System;

namespace ServiceLibrary.Implementation.Modules.PowerMonitoring
{
    // Single owner of the Kernel-Power 506/507 watcher
    public interface IKernelPowerEventSource : IDisposable
    {
        /// <summary>
        /// Raised on an event log watcher thread, not the thread that called Start.
        /// </summary>
        event EventHandler<KernelPowerEventArgs> EventWritten;

        void Start();
    }
}
