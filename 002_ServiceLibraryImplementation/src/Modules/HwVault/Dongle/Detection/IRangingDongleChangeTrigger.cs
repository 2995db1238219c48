using System;

namespace ServiceLibrary.Implementation.Modules.HwVault.Dongle.Detection
{
    /// <summary>
    /// The passive trigger that reports that the USB device set may have changed, so the detector can
    /// re-enumerate. Raises nothing across a plug or unplug whose device-interface notification the
    /// platform fails to deliver, so a periodic check backs this
    /// </summary>
    public interface IRangingDongleChangeTrigger
    {
        /// <summary>
        /// The event carries no arguments: a raise only says the set may have changed, so the
        /// listener re-enumerates on its own.
        /// </summary>
        event EventHandler Changed;
        void Start();
        void Stop();
    }
}
