// Stand-in for 006's BluetoothRadioMonitor (Windows adapter watcher and radio state): a radio that is on
// until a run switches it; StateChanged is raised on transitions only, as the monitor does. Not the product's own code.
using Valvavan.BLE.Windows.Helpers;

namespace BlePhone;

public sealed class PoweredRadioMonitor : IBluetoothRadioMonitor
{
    public bool IsRadioPoweredOn { get; private set; } = true;

    public event EventHandler<BluetoothRadioStateChangedEventArgs>? StateChanged;

    public void SetPoweredOn(bool isOn)
    {
        if (IsRadioPoweredOn == isOn)
            return;
        IsRadioPoweredOn = isOn;
        StateChanged?.Invoke(this, new BluetoothRadioStateChangedEventArgs(isOn));
    }
}
