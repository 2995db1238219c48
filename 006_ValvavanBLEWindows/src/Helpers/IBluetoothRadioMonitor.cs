using System;

namespace Valvavan.BLE.Windows.Helpers
{
    /// <summary>
    /// Abstraction over the system Bluetooth radio state.
    /// On Windows it combines :
    ///   (a) device adapter presence attaching/detaching (e.g. a USB dongle being plugged in), and
    ///   (b) radio power on/off transitions.
    ///
    /// The <see cref="StateChanged"/> event fires when the effective state ("radio present AND powered on")
    /// transitions between the two and is reported as:
    ///   - <c>true</c> when the adapter is attached and the radio is powered on;
    ///   - <c>false</c> when the adapter is absent or the radio is powered off.
    /// The very first evaluation after subscription does not fire the event.
    /// </summary>
    public interface IBluetoothRadioMonitor
    {
        /// <summary>
        /// Last state reported or primed; false until the first evaluation has completed.
        /// </summary>
        bool IsRadioPoweredOn { get; }
        /// <summary>
        /// Raised only on transitions after the first evaluation, with the new effective state.
        /// </summary>
        event EventHandler<BluetoothRadioStateChangedEventArgs>? StateChanged;
    }
}
