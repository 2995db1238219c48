/*
 * Exposes whether the radio is on and raises an event when that state changes.
 */
namespace Valvavan.SDK.ZALNELIO.Helpers;

/// <summary>Platform-specific Bluetooth radio monitoring.</summary>
public interface IBluetoothRadioMonitor
{
    bool IsRadioPoweredOn { get; }

    event EventHandler<BluetoothRadioStateChangedEventArgs>? StateChanged;
}
