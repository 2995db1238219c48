using ZALNELIO.SDK.Client.Commands.Model.Device;
using ZALNELIO.SDK.Client.Device;
using ZALNELIO.SDK.Client.DeviceStatus;

namespace ZALNELIO.SDK.Client.Management;

public sealed class HwVaultConnectedEventArgs(IHwVaultDevice device) : EventArgs
{
    public IHwVaultDevice Device { get; } = device;

    public string WindowsDeviceId => Device.WindowsDeviceId;
}

public sealed class HwVaultDisconnectingEventArgs(string windowsDeviceId) : EventArgs
{
    public string WindowsDeviceId { get; } = windowsDeviceId;
}

public sealed class HwVaultDisconnectedEventArgs(string windowsDeviceId) : EventArgs
{
    public string WindowsDeviceId { get; } = windowsDeviceId;
}

/// <param name="DeviceId">The Windows device id.</param>
/// <param name="IsDetached">The vault was released from the session but its link kept.</param>
public sealed record HwVaultRssiEventArgs(string DeviceId, string SerialNumber, int RssiDbm, bool IsDetached);

public sealed record HwVaultButtonGestureEventArgs(string DeviceId, string SerialNumber, ButtonGesture Gesture);

public sealed record HwVaultBatteryEventArgs(string DeviceId, PowerState Status);

/// <summary>A vault paired with this host, as discovery reported it.</summary>
public sealed record PairedHwVault(string WindowsDeviceId, string DeviceName, ulong BluetoothAddress)
{
    public string Id => HwVaultId.From(DeviceName, BluetoothAddress, WindowsDeviceId)!;
}

public sealed record ConnectResult(ConnectStatus Status, Exception? Error = null);

/// <summary>A connection the user asked for.</summary>
public sealed class ManualConnectRequest;
