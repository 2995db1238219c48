/*
 * Immutable event data holding a single flag: whether the Bluetooth radio is on.
 */
using System;

namespace Valvavan.BLE.Windows;

public sealed class BluetoothRadioStateChangedEventArgs : EventArgs
{
    public bool IsOn { get; }

    public BluetoothRadioStateChangedEventArgs(bool isOn)
    {
        IsOn = isOn;
    }
}
