using System;

namespace ServiceLibrary.Implementation.Modules.HwVault.Dongle.Detection
{
    /// <summary>
    /// Holds the plugged-in status of the ranging dongle, recomputing it whenever the USB device set
    /// may have changed. Starting re-enumerates at once so the initial status is settled before the
    /// rest of the feature relies on it; until the first result lands the status is
    /// <see cref="RangingDongleStatus.NotPlugged"/>
    /// </summary>
    internal interface IRangingDongleMonitor
    {
        RangingDongleStatus Current { get; }

        /// <summary>
        /// The event carries the new status, so a handler need not read Current back.
        /// </summary>
        event EventHandler<RangingDongleStatus> StatusChanged;

        void Start();
        void Stop();
    }
}
