// Stands in for the USB bus the service watches for the ranging dongle (003's IUsbDeviceEnumerator,
// on Windows the device manager): lists the simulated dongle (vendor 0x1915, product 0x520D) with its
// SMP and command ports while it is plugged in, and opens its command port by name; a plug or unplug is
// announced as Windows' device watcher would; unplugged, the dongle loses its power.
using ZALNELIO.FwUpdate;
using ZALNELIO.SDK.Client.Connection.Dongle.Session;

namespace HwVaultSim;

public sealed class SimulatedDongleUsb(SimulatedDongle dongle, string location = "PCIROOT(0)#USB(1)") : IUsbDeviceEnumerator
{
    public const int VendorId = 0x1915, ProductId = 0x520D;

    private bool _pluggedIn = true;

    public bool PluggedIn
    {
        get => _pluggedIn;
        set
        {
            if (!(_pluggedIn = value))
                dongle.PowerOff();
            PlugChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public event EventHandler? PlugChanged;

    public string CommandPortName { get; } = "sim-dongle-cmd";

    public IReadOnlyList<UsbDeviceInfo> Enumerate() => PluggedIn
        ? [new UsbDeviceInfo(location, @"USB\ROOT_HUB30\1", VendorId, ProductId,
            [new UsbCdcInterface(0, CommandPortName.Replace("-cmd", "-smp"), location + "&MI_00"), new UsbCdcInterface(2, CommandPortName, location + "&MI_02")])]
        : [];

    /// <summary>The serial port behind a port name this bus listed; null for any other name.</summary>
    public IDongleSerialPort? Open(string portName) => PluggedIn && portName == CommandPortName ? dongle : null;
}
