using System;

namespace Valvavan.BLE.Windows.Helpers
{
    /// <summary>
    /// Event args for <see cref="IBluetoothRadioMonitor.StateChanged"/> describing the effective Bluetooth
    /// adapter state reported by the system (adapter attached and radio powered on).
    /// </summary>
    public sealed class BluetoothRadioStateChangedEventArgs : EventArgs
    {
        /// <summary>
        /// True only when an adapter is attached and its radio is on; false otherwise.
        /// </summary>
        public bool IsOn { get; }

        public BluetoothRadioStateChangedEventArgs(bool isOn)
        {
            IsOn = isOn;
        }
    }
}
