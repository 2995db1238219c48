/*
 * Reports one paired vault's availability change from the watcher.
 */
namespace ZALNELIO.SDK.Client.Discovery;

public sealed class HwVaultAvailabilityChangedEventArgs : EventArgs
{
    public required string WindowsDeviceId { get; init; }

    public ulong BluetoothAddress { get; init; }

    public string? DeviceName { get; init; }

    public bool IsAvailable { get; init; }
}
